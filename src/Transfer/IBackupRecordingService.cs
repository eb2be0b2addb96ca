/*
 * Declares recording backup for given cameras, a per-camera last-backup time returned as a string,
 * and a settable InCarComponentInstalled flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Transfer;

public interface IBackupRecordingService
{
    Task BackupRecordingsAsync(List<CameraEntity> selectedCameras, CancellationToken ct);

    Task<string> GetLastBackupTimeAsync(CameraEntity camera);
    
    bool InCarComponentInstalled { get; set; }
}
