/*
 * Declares one cancellable call that backs up bookmarks for the cameras passed in.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Transfer;

public interface IBackupBookmarkService
{
    Task BackupBookmarksAsync(List<CameraEntity> selectedCameras, CancellationToken ct);
}
