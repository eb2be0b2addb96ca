/*
 * Runs the background long-polling loop that fetches events for the session id held in
 * Configuration. It raises .NET events for language, telemetry and schedule changes, and hands
 * device and schedule changes to waiters through a TaskCompletionSource. Each loop pass may first
 * send telemetry and then polls. When a poll fails with a concurrency error, it re-creates the
 * session through IEventService before polling again. SendEvents completes the pending task, and
 * WaitForLatestEventsAsync awaits it and then replaces it. The latest batch holding an internal
 * event is also kept for GetLatestEvent under a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Events.Model;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Events;

public class LongPollingService : GenericServiceBase<LongPollingService>, ILongPollingService, IDisposable
{
    /// <summary>
    /// Used both as the pause between polls and as the server-side timeout sent with each poll
    /// request, so 10 s becomes 10000 ms.
    /// </summary>
    private const int EventPollingIntervalInSeconds = 10;
    private const int RetryIntervalInSeconds = 10;
    /// <summary>
    /// Text searched for in a failed poll's exception message; a match is the only case that makes
    /// the loop rebuild the session.
    /// </summary>
    private const string FindConcurrencyException = "ConcurrencyException";

    private readonly Configuration.Configuration _configuration;
    private readonly ITelemetryService _telemetryService;
    private readonly IEventService _eventService;
    private readonly SemaphoreSlim _semaphoreLockLatestEvent = new(1,1);
    private bool _isDisposed;
    /// <summary>
    /// Replaced, not appended to, by SendEvents. It starts empty and is only ever assigned a
    /// non-null list, so GetLatestEvent never returns null.
    /// </summary>
    private IList<Event> _latestLongPollingEvent = new List<Event>();
    /// <summary>
    /// Completed by SendEvents and swapped for a fresh instance by WaitForLatestEventsAsync after
    /// each await.
    /// </summary>
    private TaskCompletionSource<LongPollingResponseEventArgs> _taskCompletion = new TaskCompletionSource<LongPollingResponseEventArgs>();

    public LongPollingService(Configuration.Configuration configuration, ILogger<LongPollingService> logger, ITelemetryService telemetryService, TelemetryData telemetryData, IHttpClientFactory httpClientFactory, IEventService eventService) : base(logger, telemetryData, httpClientFactory)
    {
        _configuration = configuration;
        _telemetryService = telemetryService;
        _eventService = eventService;
    }

    public event EventHandler<TelemetryChangedEventArgs> TelemetryChangedEvent;
    public event EventHandler<ServerLanguageChangeEventArgs> ServerLanguageChangedEvent;
    public event EventHandler<ScheduleChangeEventArgs> ScheduleChangedEvent;

    public async Task StartInBackgroundAsync(CancellationToken ct)
    {
        // Starts at launch time, so the first telemetry send happens only after the first hour has
        // passed, not on entry.
        var lastTelemetrySendTime = DateTime.Now;

        while (!ct.IsCancellationRequested)
        {
            //Send telemetry every hour.
            if (DateTime.Now > lastTelemetrySendTime.AddHours(1))
            {
                // Uses CancellationToken.None so a shutdown request does not abort a telemetry
                // send already started.
                await _telemetryService.SendTelemetryEventsAndExceptionsAsync(CancellationToken.None);
                lastTelemetrySendTime = DateTime.Now;
            }

            var shouldRetry = await GetLongPollingEventsAsync(ct);

            if (shouldRetry)
            {
                await RetryLongPollingAsync(ct);
            }
                
            // If ct is cancelled during this delay, Task.Delay throws an
            // OperationCanceledException, so the loop usually ends by that exception rather than
            // by its condition.
            await Task.Delay(TimeSpan.FromSeconds(EventPollingIntervalInSeconds), ct);
        }
    }

    public void SendEvents(IList<Event> eventList)
    {
        // A null list is ignored entirely: nothing is stored and no waiter is woken.
        if (eventList != null)
        {
            _semaphoreLockLatestEvent.Wait();
            try
            {
                // Only batches with at least one internal event replace the stored latest batch;
                // other batches still wake the waiter below.
                if (eventList.Any(e => e.IsInternalEvent))
                {
                    _latestLongPollingEvent = eventList;
                }
            }
            finally
            {
                _semaphoreLockLatestEvent.Release();
            }

            // TrySetResult is used because the source may already be completed if no waiter has
            // reset it yet. In that case this batch does not reach waiters.
            _taskCompletion.TrySetResult(new LongPollingResponseEventArgs { Events = eventList});
        }
    }

    public IList<Event> GetLatestEvent()
    {
        return _latestLongPollingEvent;
    }

    public async Task<LongPollingResponseEventArgs> WaitForLatestEventsAsync()
    {
        try
        {
            // Returns at once if SendEvents already completed the current source.
            return await _taskCompletion.Task;
        }
        finally
        {
            // Runs after the await finishes or throws, so the next caller waits for the next
            // SendEvents call instead of getting the same batch again.
            _taskCompletion = new TaskCompletionSource<LongPollingResponseEventArgs>();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls no-ops.
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            _configuration?.Dispose();
            _semaphoreLockLatestEvent?.Dispose();
        }

        _isDisposed = true;
    }

    private async Task<bool> GetLongPollingEventsAsync(CancellationToken ct)
    {
        try
        {
            // A null response is turned into an empty list, so a poll that times out with no
            // events just returns false.
            var eventList = await HttpClientFactory.SendAsync<List<Event>, DeviceEventsSession>(StringConstants.GetEventsUrl, new DeviceEventsSession{SessionId = _configuration.SessionId, TimeoutInMs = (int)TimeSpan.FromSeconds(EventPollingIntervalInSeconds).TotalMilliseconds}, ct) ?? Array.Empty<Event>().ToList();

            if (eventList.Any())
            {
                // For language, telemetry and schedule changes, only the last event of each kind
                // in the batch is raised; earlier ones of the same kind in that batch are skipped.
                var serverLanguageChangeList = eventList.FindAll(x => x.EventName == StringConstants.ServerLanguageChangedEvent);
                var telemetrySettingsChangeList = eventList.FindAll(x => x.EventName == StringConstants.TelemetrySettingsChangedEvent);
                var scheduleChangedEventList = eventList.FindAll(x => x.EventName == StringConstants.ScheduleChangedEvent);
                // Schedule changes are in this group too, so they reach both ScheduleChangedEvent
                // and the frontend waiters.
                var eventsToSendToFrontend = eventList.FindAll(x => x.EventName == StringConstants.DeviceChangedEvent || x.EventName == StringConstants.ScheduleChangedEvent);

                if (serverLanguageChangeList.Any())
                {
                    var latestServerLanguageChangeEvent = serverLanguageChangeList.Last();
                    
                    if (TryGetEventData(latestServerLanguageChangeEvent, out ServerLanguageChangeEventData eventData))
                    {
                        LogInformation("Received ServerLanguageChangeEvent to:" + eventData.To + " " + eventData.From);
                        ServerLanguageChangedEvent?.Invoke(this, new ServerLanguageChangeEventArgs{ServerLanguageChangeEventData = eventData });
                    }
                }

                if (telemetrySettingsChangeList.Any())
                {
                    var latestTelemetryChangeEvent = telemetrySettingsChangeList.Last();

                    if (TryGetEventData(latestTelemetryChangeEvent, out TelemetrySettingChangeEventData eventData))
                    {
                        LogInformation($"Received TelemetryChangeEvent to: {eventData.IsEnabled}");
                        TelemetryChangedEvent?.Invoke(this, new TelemetryChangedEventArgs { TelemetryChangeEventData = eventData });
                    }
                }

                if (scheduleChangedEventList.Any())
                {
                    var latestScheduleChangedEvent = scheduleChangedEventList.Last();

                    if (TryGetEventData(latestScheduleChangedEvent, out ScheduleChangeEventData eventData))
                    {
                        LogInformation("Received ScheduleChangeEvent to: " + eventData.ScheduleId);
                        ScheduleChangedEvent?.Invoke(this, new ScheduleChangeEventArgs { ScheduleChangeEventData = eventData });
                    }
                }

                if (eventsToSendToFrontend.Any())
                {
                    LogInformation("Sent event to frontend");

                    // The whole batch is passed on, including language and telemetry events, not
                    // just the filtered frontend ones.
                    SendEvents(eventList);
                }
            }
        }
        catch (JsonException je)
        {
            LogError("Could not deserialize response as event list");
            AddOrUpdateTelemetryErrors(je.Message, je.StackTrace);

            // Malformed JSON is recorded for telemetry but never triggers a session retry.
            return false;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            AddOrUpdateTelemetryErrors(e.Message, e.StackTrace);

            // Any other non-fatal error, HTTP failures included, is recorded for telemetry. Only a
            // message containing the concurrency text returns true and leads to
            // RetryLongPollingAsync.
            return e.Message.Contains(FindConcurrencyException, StringComparison.InvariantCulture);
        }

        return false;
    }

    private bool TryGetEventData<T>(Event eventData, out T parsedEventData) where T : class
    {
        // EventData is turned into a JSON string with the invariant culture. A null or empty
        // string fails without any attempt to parse.
        var data = Convert.ToString(eventData.EventData, CultureInfo.InvariantCulture);
        parsedEventData = null;

        if (string.IsNullOrEmpty(data))
        {
            LogWarning("Could not convert event data to string");

            return false;
        }

        try
        {
            // Deserializing the JSON literal null yields null, which also makes the method return
            // false.
            parsedEventData = System.Text.Json.JsonSerializer.Deserialize<T>(data);
        }
        catch (JsonException je)
        {
            LogError($"Could not deserialize event data to {typeof(T)} with error {je}", je);
            AddOrUpdateTelemetryErrors(je.Message, je.StackTrace);
        }

        return parsedEventData != null;
    }

    //Retry logic for when GetEventSession fails or our session is closed, will try 5 times to restore the session.
    private async Task RetryLongPollingAsync(CancellationToken ct)
    {
        // Each failed attempt waits RetryIntervalInSeconds. Five failures therefore take about 50
        // s, after which the method gives up and the main loop carries on with the old session id.
        var count = 0;

        while (count < 5)
        {
            var isSessionOk = await _eventService.GetEventsSessionAsync(ct);
                
            if (isSessionOk)
            {
                // Polls once immediately on the new session. Its retry result is ignored, and a
                // repeated concurrency error is handled on a later loop pass.
                await GetLongPollingEventsAsync(ct);
                break;
            }

            LogError("Could not get event session from ACS, retrying in one second");
            await Task.Delay(TimeSpan.FromSeconds(RetryIntervalInSeconds), ct);
            count++;
        }
    }
}
