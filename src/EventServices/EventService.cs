/*
 * Opens an event session with the local server by posting a subscription list, parsing the JSON
 * reply and storing the returned session id in the shared configuration. A connection error, an
 * empty reply, or a body that is unparseable or null all return false, and SessionId is
 * overwritten only on success.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;

namespace Landanix.Plugin.EventServices
{
    public class EventService(
        ILogger<EventService> logger,
        IHttpClientFactory httpClientFactory,
        Configuration.Configuration configuration)
        : IEventService
    {
        private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
        private readonly ILogger<EventService> logger = logger;
        private readonly Configuration.Configuration configuration = configuration;

        public async Task<bool> GetEventsSessionAsync(CancellationToken ct)
        {
            string? response;
            try
            {
                // Subscribes to four change events (schedule, device, telemetry settings, server
                // language) in one request sent to a relative path under the "Acs/Api/" prefix.
                response = await httpClientFactory.PostAsync("Acs/Api/" + StringConstants.AcsEventsSessionUrl, httpClientFactory.GetStringContentData(new Subscription { Subscriptions = [StringConstants.ScheduleChangedEvent, StringConstants.DeviceChangedEvent, StringConstants.TelemetrySettingsChangedEvent, StringConstants.ServerLanguageChangedEvent] }), ct);
            }
            catch (HttpRequestException)
            {
                logger.LogError("Could not establish connection to local machine");
                return false;
            }

            // An empty or null reply is treated as failure without logging anything.
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            DeviceEventsSession? deviceEventsSession;
            try
            {
                deviceEventsSession = JsonConvert.DeserializeObject<DeviceEventsSession>(response);
            }
            catch (Exception e) when (e.IsNotFatal())
            {
                logger.LogError(e, $"Could not parse response as DeviceEventsSession with error {e}");
                return false;
            }

            // DeserializeObject yields null for an empty or literal "null" body instead of
            // throwing, so this check is still needed after the try.
            if (deviceEventsSession == null)
            {
                logger.LogError("No body found in response");
                return false;
            }

            // The configuration instance is shared, so other components see the new session id as
            // soon as this line runs.
            configuration.SessionId = deviceEventsSession.SessionId;

            return true;
        }
    }
}
