/*
 * Lets callers depend on an interface for opening the event session.
 */
namespace Landanix.Plugin.EventServices
{
    public interface IEventService
    {
        Task<bool> GetEventsSessionAsync(CancellationToken ct);
    }
}
