/*
 * Sends recording exports to the remote server as POST requests that carry their parameters mostly
 * in headers: creating a container, registering a virtual camera, uploading a recording file into
 * a container and marking a container complete. Every request sends the auth token held in the
 * configuration, which a successful ExportAuthenticationService login sets. Container requests
 * share one URL prefix followed by the container id, and uploads add a file name after it. Only
 * CreateContainerAsync reduces the reply to a success flag; the other methods return the response,
 * which the caller owns and disposes.
 */
using Microsoft.Extensions.Primitives;
using Landanix.Plugin.Common;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Connections.Extensions;

namespace Landanix.Plugin.DataExport
{
    /// <summary>
    /// Service for Axis API communication for exports.
    /// </summary>
    public class RecordingExportService : GenericServiceBase<RecordingExportService>, IRecordingExportService
    {
        private readonly Configuration.Configuration configuration;

        public RecordingExportService(IHttpClientFactory httpClientFactory, Configuration.Configuration configuration) 
            : base(httpClientFactory)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Returns true only for a 2xx status. The response is disposed here, so no reply body
        /// reaches the caller.
        /// </summary>
        public async Task<bool> CreateContainerAsync(string userId, string containerId, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct)
        {
            // A null userId is sent as an empty value. Trigger times go as whole Unix seconds
            // formatted in invariant culture, so a time one hour after the Unix epoch becomes
            // "3600". Each DateTime is taken as UTC, and the DateTimeOffset constructor throws
            // ArgumentException for a value of kind Local when the machine's offset is not zero.
            var headers = new Dictionary<string, string>
                          {
                              { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                              { StringConstants.HeaderContainerUserId, (userId ?? "").EncodeString() },
                              { StringConstants.HeaderRequireLicense, bool.TrueString.EncodeString() },
                              { StringConstants.HeaderContainerTriggerOnTime, new DateTimeOffset(triggerOnTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) },
                              { StringConstants.HeaderContainerTriggerOffTime, new DateTimeOffset(triggerOffTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) }
                          };

            // The body is built from an empty string because the container is described by the
            // headers alone.
            using var httpContent = this.HttpClientFactory.GetStringContentData(string.Empty);

            using var httpResponse = await this.HttpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerId,
                                                                            httpContent,
                                                                            headers,
                                                                            ct,
                                                                            "video/x-matroska");

            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// The returned response is not disposed here, so the caller must dispose it. The request
        /// content is disposed only after the awaited send has finished.
        /// </summary>
        public async Task<HttpResponseMessage> CreateVirtualCameraAsync(string cameraName, string cameraId, CancellationToken ct)
        {
            var headers = new Dictionary<string, string>
                          {
                              { StringConstants.VirtualCameraName, cameraName.EncodeString() },
                              { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                              { StringConstants.HeaderMetaActive, bool.TrueString.EncodeString() },
                              { StringConstants.HeaderRequireLicense, bool.TrueString.EncodeString() },
                          };

            using var httpContent = this.HttpClientFactory.GetStringContentData(string.Empty);

            return await this.HttpClientFactory.PostAsync(StringConstants.AddVirtualCamera + cameraId,
                                                          httpContent,
                                                          headers,
                                                          ct,
                                                          "video/x-matroska");
        }

        public async Task<HttpResponseMessage> UploadRecordingAsync(Stream recordingStream, string containerId, string fileName, string startTime, string stopTime, string recordingTrigger, CancellationToken ct)
        {
            // Start and stop times are passed exactly as given, without encoding, and null becomes
            // an empty header value.
            var headers = new Dictionary<string, string>
                          {
                              { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                              { StringConstants.HeaderContainerType, StringConstants.Mkv.EncodeString() },
                              { StringConstants.HeaderStartTimeIso, startTime ?? "" },
                              { StringConstants.HeaderStopTimeIso, stopTime ?? "" },
                              { StringConstants.HeaderRecordingTrigger, recordingTrigger.EncodeString() }
                          };

            // Disposing StreamContent also disposes the stream it wraps, so recordingStream is
            // closed when this method returns, even when the send throws, and the caller cannot
            // reuse it.
            using var httpContent = new StreamContent(recordingStream);

            // The file is addressed under the same container path that CreateContainerAsync posts
            // to, with "/" and the file name added after the container id.
            return await this.HttpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerId + "/" + fileName,
                                                          httpContent,
                                                          headers,
                                                          ct,
                                                          "video/x-matroska");
        }

        /// <summary>
        /// Posts to the container URL with a complete status and the quality level. It encodes
        /// trigger times the same way CreateContainerAsync does, with the same rule on DateTime
        /// kind.
        /// </summary>
        public async Task<HttpResponseMessage> TreeDoneAsync(string containerName, string qualityLevel, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct)
        {
            var headers = new Dictionary<string, string>
                          {
                              { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                              { StringConstants.HeaderContainerStatus, StringConstants.Complete.EncodeString() },
                              { StringConstants.HeaderQualityLevel, qualityLevel.EncodeString() },
                              { StringConstants.HeaderContainerTriggerOnTime, new DateTimeOffset(triggerOnTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) },
                              { StringConstants.HeaderContainerTriggerOffTime, new DateTimeOffset(triggerOffTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) }
                          };

            using var httpContent = this.HttpClientFactory.GetStringContentData(string.Empty);

            return await this.HttpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerName,
                                                          httpContent,
                                                          headers,
                                                          ct,
                                                          "video/x-matroska");
        }
    }
}
