/*
 * Declares one cancellable call for an events session that reports its outcome as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Events;

public interface IEventService
{
    Task<bool> GetEventsSessionAsync(CancellationToken ct);
}
