/*
 * Declares one cancellable synchronisation step that reports its outcome as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.DataSynchronization;

public interface ISynchronizationService
{
    Task<bool> SynchronizeAsync(CancellationToken ct);
}
