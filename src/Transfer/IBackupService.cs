/*
 * Declares one cancellable entry point that starts a backup.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Transfer;

public interface IBackupService
{
    Task StartBackupAsync(CancellationToken ct);
}
