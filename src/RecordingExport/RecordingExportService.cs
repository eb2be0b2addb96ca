/*
 * Builds and sends the export-server requests for recording export. Each method assembles a header
 * dictionary that starts with the stored auth token, then posts to a path made of a constant plus
 * an id. It returns the response, or for container creation only its success flag. Only the upload
 * sends a real body, streaming the file, while the other calls post an empty string and carry
 * everything in headers. The token is read with a null-forgiving operator, so a successful
 * AuthenticateAsync must come first, and the service keeps no other state.
 */
namespace Landanix.Plugin.RecordingExport;

using System.Collections.Generic;
using Landanix.Plugin.Common;
using System.Globalization;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Connections.Extensions;

public class RecordingExportService(
    IHttpClientFactory httpClientFactory,
    Configuration.Configuration configuration) : IRecordingExportService
{
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
    private readonly Configuration.Configuration configuration = configuration;

    public async Task<bool> CreateContainerAsync(string userId, string containerId, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct)
    {
        // The trigger times are taken as UTC and sent as Unix seconds, so a value one minute past
        // the epoch becomes "60". A Local-kind DateTime throws unless the machine's offset is
        // zero. A null userId is sent as an empty encoded string.
        var httpRequestHeaders = new Dictionary<string, string>
        {
            { StringConstants.AuthToken, configuration.AuthenticationToken!.EncodeString() },
            { StringConstants.HeaderContainerUserId, (userId ?? string.Empty).EncodeString() },
            { StringConstants.HeaderRequireLicense, true.ToString().EncodeString() },
            { StringConstants.HeaderContainerTriggerOnTime, new DateTimeOffset(triggerOnTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) },
            { StringConstants.HeaderContainerTriggerOffTime, new DateTimeOffset(triggerOffTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) }
        };

        var content = httpClientFactory.GetStringContentData(string.Empty);
        var response = await httpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerId, content, httpRequestHeaders, ct);

        // Only the status is reported, and the response body is ignored.
        return response.IsSuccessStatusCode;
    }

    public async Task<HttpResponseMessage> CreateVirtualCameraAsync(string cameraName, string cameraId, CancellationToken ct)
    {
        // The camera id goes into the URL, while the name travels encoded in a header.
        var httpRequestHeaders = new Dictionary<string, string>
        {
            { StringConstants.VirtualCameraName, cameraName.EncodeString() },
            { StringConstants.AuthToken, configuration.AuthenticationToken!.EncodeString() },
            { StringConstants.HeaderMetaActive, true.ToString().EncodeString() },
            { StringConstants.HeaderRequireLicense, true.ToString().EncodeString() }
        };

        var content = httpClientFactory.GetStringContentData(string.Empty);
        return await httpClientFactory.PostAsync(StringConstants.AddVirtualCamera + cameraId, content, httpRequestHeaders, ct);
    }

    public async Task<HttpResponseMessage> UploadRecordingAsync(Stream recordingStream, string containerId, string fileName, string? startTime, string? stopTime, string recordingTrigger, CancellationToken ct)
    {
        // Start and stop times are passed as given, without EncodeString, and null becomes an
        // empty value.
        var httpRequestHeaders = new Dictionary<string, string>
        {
            { StringConstants.AuthToken, configuration.AuthenticationToken!.EncodeString() },
            { StringConstants.HeaderContainerType, StringConstants.Mkv.EncodeString() },
            { StringConstants.HeaderStartTimeIso, startTime ?? string.Empty },
            { StringConstants.HeaderStopTimeIso, stopTime ?? string.Empty },
            { StringConstants.HeaderRecordingTrigger, recordingTrigger.EncodeString() }
        };

        // Disposing StreamContent also disposes recordingStream, so the caller cannot reuse the
        // stream after this call.
        using var content = new StreamContent(recordingStream);
        // The file is posted under its container's path, as BodyWornUrl + containerId + "/" +
        // fileName.
        return await httpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerId + "/" + fileName, content, httpRequestHeaders, ct);
    }

    public async Task<HttpResponseMessage> TreeDoneAsync(string containerName, string qualityLevel, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct)
    {
        // Marks the container complete with a quality level, converting the trigger times the same
        // way as CreateContainerAsync.
        var httpRequestHeaders = new Dictionary<string, string>
        {
            { StringConstants.AuthToken, configuration.AuthenticationToken!.EncodeString() },
            { StringConstants.HeaderContainerStatus, StringConstants.Complete.EncodeString() },
            { StringConstants.HeaderQualityLevel, qualityLevel.EncodeString() },
            { StringConstants.HeaderContainerTriggerOnTime, new DateTimeOffset(triggerOnTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) },
            { StringConstants.HeaderContainerTriggerOffTime, new DateTimeOffset(triggerOffTime, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) }
        };

        var content = httpClientFactory.GetStringContentData(string.Empty);
        return await httpClientFactory.PostAsync(StringConstants.BodyWornUrl + containerName, content, httpRequestHeaders, ct);
    }
}
