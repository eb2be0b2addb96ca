/*
 * Wraps event-category operations over two channels. List, create, update and delete go as typed
 * request/reply messages through a user client, while the remote list is fetched over HTTP and
 * parsed from JSON. Each local call builds a requester for its request and reply types, sends one
 * request and treats a null reply or a non-zero status code as failure. Failures are logged and
 * reported as null or false, so callers such as the synchronization service only check the return
 * value.
 */
using Axis.Acs.ServiceApi.AsyncApi.Client;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Connections.Extensions;
using System.Collections.Generic;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.CreateEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.UpdateEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.DeleteEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.GetEventCategoryRequest.V1;
using Microsoft.Extensions.Logging;

namespace Landanix.Plugin.EventCategories
{
    /// <summary>                                   
    /// Service for event-category-related REST API communication with the ACS server.
    /// </summary>
    /// <remarks>
    /// This service provides functionality to manage event-categories on the Axis Camera Station server.
    /// Methods include fetching remote and local event-categories, see <see cref=" EventCategoryService"/> for details.
    /// </remarks>
    public class EventCategoryService : GenericServiceBase<EventCategoryService>, IEventCategoryService
    {
        /// <summary>
        /// Created once in the constructor and reused for every request.
        /// </summary>
        private readonly IUserClient userClient;
        private readonly Configuration.Configuration configuration;

        public EventCategoryService(IHttpClientFactory httpClientFactory,
                          IClientFactory clientFactory,
                          ILogger<EventCategoryService> logger,
                          Configuration.Configuration configuration) 
            : base(logger, httpClientFactory)
        {
            this.configuration = configuration;
            // The client is tied to the component id constant and to this class's name.
            userClient = clientFactory.CreateUserClient(StringConstants.ComponentId, nameof(EventCategoryService));
        }

        public async Task<IReadOnlyList<EventCategory>?> GetEventCategoriesAsync(CancellationToken ct)
        {
            try
            {
                var requester = userClient.GetRequester<IRecordingEventCategoryChannel, GetEventCategoriesRequestV1, GetEventCategoriesReplyV1>();
                var response = await requester.RequestAsync(new GetEventCategoriesRequestV1(), ct);

                // Returns null rather than an empty list on failure, so callers can tell a failure
                // apart from having no categories.
                if (response is null)
                {
                    LogError($"Failed to get event-categories from Axis Camera Station. Reply was null.");
                    return null;
                }

                // Status code 0 means success. Any other code is logged with its message and
                // treated as failure.
                if (response.ReplyStatus.StatusCode != 0)
                {
                    LogError($"Failed to get event-categories from Axis Camera Station. " +
                              $"Status code: {response.ReplyStatus.StatusCode} " +
                              $"Status Message: {response.ReplyStatus.StatusMessage}");
                    return null;
                }

                return response.EventCategories;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                // Only exceptions accepted by IsNotFatal are caught and turned into null; the rest
                // propagate.
                LogError($"Failed getting event-categories from Axis Camera station", ex);
                return null;
            }

        }

        /// <summary>
        /// keepTime may be null and is passed through as it is. The result is true only for a reply
        /// with status 0.
        /// </summary>
        public async Task<bool> CreateEventCategoryAsync(Guid eventCategoryId, string name, string color, int? keepTime, CancellationToken ct)
        {
            try
            {
                var requester = userClient.GetRequester<IRecordingEventCategoryChannel, CreateEventCategoryRequestV1, CreateEventCategoryReplyV1>();
                var request = new CreateEventCategoryRequestV1
                {
                    EventCategoryId = eventCategoryId,
                    Name = name,
                    Color = color,
                    KeepTime = keepTime,
                };
                var response = await requester.RequestAsync(request, ct);

                if (response is null)
                {
                    LogError($"Failed to create event-category in Axis Camera Station. Reply was null.");
                    return false;
                }

                if (response.ReplyStatus.StatusCode != 0)
                {
                    LogError($"Failed to create event-category in Axis Camera Station. " +
                             $"Status code: {response.ReplyStatus.StatusCode} " +
                             $"Status Message: {response.ReplyStatus.StatusMessage}");
                    return false;
                }

                // This line is reached only with status 0, so it always yields true.
                return response.ReplyStatus.StatusCode == 0;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                LogError($"Failed creating event-category from Axis Camera station", ex);
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as CreateEventCategoryAsync. It sends the full set of fields, not
        /// just the ones that changed.
        /// </summary>
        public async Task<bool> UpdateEventCategoryAsync(Guid eventCategoryId, string name, string color, int? keepTime, CancellationToken ct)
        {
            try
            {
                var requester = userClient.GetRequester<IRecordingEventCategoryChannel, UpdateEventCategoryRequestV1, UpdateEventCategoryReplyV1>();
                var request = new UpdateEventCategoryRequestV1
                {
                    EventCategoryId = eventCategoryId,
                    Name = name,
                    Color = color,
                    KeepTime = keepTime,
                };
                var response = await requester.RequestAsync(request, ct);

                if (response is null)
                {
                    LogError($"Failed to update event-category in Axis Camera Station. Reply was null.");
                    return false;
                }

                if (response.ReplyStatus.StatusCode != 0)
                {
                    LogError($"Failed to update event-category from Axis Camera Station. " +
                             $"Status code: {response.ReplyStatus.StatusCode} " +
                             $"Status Message: {response.ReplyStatus.StatusMessage}");
                    return false;
                }

                return response.ReplyStatus.StatusCode == 0;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                LogError($"Failed updating event-category from Axis Camera station", ex);
                return false;
            }
        }

        /// <summary>
        /// Only the id is sent, and the result is true only for a reply with status 0.
        /// </summary>
        public async Task<bool> DeleteEventCategoryAsync(Guid eventCategoryId, CancellationToken ct)
        {
            try
            {
                var requester = userClient.GetRequester<IRecordingEventCategoryChannel, DeleteEventCategoryRequestV1, DeleteEventCategoryReplyV1>();
                var request = new DeleteEventCategoryRequestV1
                {
                    EventCategoryId = eventCategoryId,
                };
                var response = await requester.RequestAsync(request, ct);

                if (response is null)
                {
                    LogError($"Failed to delete event-category in Axis Camera Station. Reply was null.");
                    return false;
                }

                if (response.ReplyStatus.StatusCode != 0)
                {
                    LogError($"Failed to delete event-category from Axis Camera Station. " +
                             $"Status code: {response.ReplyStatus.StatusCode} " +
                             $"Status Message: {response.ReplyStatus.StatusMessage}");
                    return false;
                }

                return response.ReplyStatus.StatusCode == 0;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                LogError($"Failed deleting event-category from Axis Camera station", ex);
                return false;
            }
        }

        /// <summary>
        /// Retrieves a list of remote event-categories.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Returns a list of <see cref="RemoteEventCategory"/>.</returns>
        public async Task<IReadOnlyList<RemoteEventCategory>?> GetRemoteEventCategoriesAsync(CancellationToken ct)
        {
            // Only JsonException is caught here, so network, cancellation or other exceptions from
            // the HTTP call reach the caller.
            try
            {
                var headers = new Dictionary<string, string>()
                {
                     { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                };

                // The URL is the container prefix plus the event-categories path on the configured
                // server. The only header sent is the auth token set by the export login.
                using var response = await HttpClientFactory.GetAsync(StringConstants.BodyWornUrl + StringConstants.ReadEventCategories,
                                                                    configuration.Config.RemoteServerUri,
                                                                    headers,
                                                                    ct);

                // A null response or a non-2xx status returns null before the body is read.
                if (response is null || !response.IsSuccessStatusCode)
                {
                    LogError("Failed getting event-categories from remote server");
                    return null;
                }

                // The body is streamed into the deserializer instead of being read into a string
                // first. A JSON null body yields null, which the caller treats as failure. Default
                // options match JSON property names to RemoteEventCategory's properties
                // case-sensitively, unless its attributes say otherwise.
                await using var streamContent = await response.Content.ReadAsStreamAsync(ct);
                return await System.Text.Json.JsonSerializer.DeserializeAsync<IReadOnlyList<RemoteEventCategory>>(streamContent, cancellationToken: ct);
            }
            catch (System.Text.Json.JsonException ex)
            {
                LogError($"Could not parse response as event-categories {ex.Message}");
                return null;
            }
        }
    }
}
