/*
 * Declares a disposable long-polling contract with a background start that takes a cancellation
 * token, three change events, and methods to send, read or await events.
 */
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Events.Model;

namespace Landanix.Plugin.EventServices;

public interface ILongPollingService : IDisposable
{
    event EventHandler<TelemetryChangedEventArgs> TelemetryChangedEvent;
    event EventHandler<ServerLanguageChangeEventArgs> ServerLanguageChangedEvent;
    event EventHandler<ScheduleChangeEventArgs> ScheduleChangedEvent;
    Task StartInBackgroundAsync(CancellationToken ct);
    void SendEvents(IList<Event> eventList);
    IList<Event> GetLatestEvent();
    Task<LongPollingResponseEventArgs> WaitForLatestEventsAsync();
}
