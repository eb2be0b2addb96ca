/*
 * Opens an event session by posting a subscription for four event names to the Acs events-session
 * endpoint, then stores the returned session id in the shared Configuration, where
 * LongPollingService reads it on every poll. Callers get true only when a response object came
 * back and its SessionId was copied.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;

namespace Landanix.Plugin.Events;

public class EventService : GenericServiceBase<EventService>, IEventService
{
    private readonly Configuration.Configuration _configuration;

    public EventService(ILogger<EventService> logger, Configuration.Configuration configuration, IHttpClientFactory httpClientFactory)
        : base(logger, httpClientFactory)
    {
        _configuration = configuration;
    }

    public async Task<bool> GetEventsSessionAsync(CancellationToken ct)
    {
        try
        {
            var deviceEventsSession = await HttpClientFactory.PostAsync<DeviceEventsSession, Subscription>($"Acs/Api/{StringConstants.AcsEventsSessionUrl}", new Subscription{ Subscriptions = new []{StringConstants.ScheduleChangedEvent, StringConstants.DeviceChangedEvent, StringConstants.TelemetrySettingsChangedEvent, StringConstants.ServerLanguageChangedEvent}}, ct);
            
            // A null result means no usable response body; it is reported as false without logging
            // anything.
            if (deviceEventsSession == null)
            {
                return false;
            }
            
            // Overwrites any earlier session id, so the next poll uses the new session.
            _configuration.SessionId = deviceEventsSession.SessionId;

            return true;
        }
        catch (System.Net.Http.HttpRequestException e)
        {
            // Both failure paths log and return false instead of throwing, so
            // RetryLongPollingAsync can count the attempt and try again.
            LogError($"Could not establish connection to local machine with error {e}", e);
            
            return false;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not parse response as DeviceEventsSession with error {e}", e);
            
            return false;
        }
    }
}
