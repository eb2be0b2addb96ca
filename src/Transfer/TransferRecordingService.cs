/*
 * Pushes recordings to a destination through IRecordingExportService. TransferRecordingsAsync
 * downloads one recording into a temporary file and reads its start and stop times from the
 * Matroska data. It then creates a container, uploads the file, marks the container done and flags
 * the entry as uploaded, in that order. Both methods derive the destination camera id with
 * CreateUniqueCameraId, so a recording lands under the virtual camera made for its camera.
 * Non-fatal failures of a step end as TransferRecordingException; cancellation passes through as
 * it is.
 */
using System.Globalization;
using System.IO;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration.Extensions;
using Landanix.Plugin.DataExport;

namespace Landanix.Plugin.Transfer;

/// <summary>
/// Sends recordings to the destination: a virtual camera per local camera, then per recording a
/// container with the recording's Matroska file, marked done.
/// </summary>
public class TransferRecordingService : GenericServiceBase<TransferRecordingService>, ITransferRecordingService
{
    private readonly IRecordingExportService recordingExportService;
    private readonly IRecordedMediaService recordedMediaService;
    private readonly Configuration.Configuration configuration;

    public TransferRecordingService(ILogger<TransferRecordingService> logger, IHttpClientFactory httpClientFactory,
        IRecordingExportService recordingExportService, IRecordedMediaService recordedMediaService, Configuration.Configuration configuration)
        : base(logger, httpClientFactory)
    {
        this.recordingExportService = recordingExportService;
        this.recordedMediaService = recordedMediaService;
        this.configuration = configuration;
    }

    /// <summary>
    /// A camera the destination refuses is logged; its recordings then fail on their own.
    /// </summary>
    public async Task CreateCamerasAsync(List<CameraEntity> cameras, CancellationToken ct)
    {
        foreach (var camera in cameras)
        {
            // Each response is disposed within its iteration. A refused camera is only logged, so
            // the loop goes on to the next one.
            using var response = await recordingExportService.CreateVirtualCameraAsync(camera.Name, configuration.CreateUniqueCameraId(camera.CameraId), ct);
            if (!response.IsSuccessStatusCode)
            {
                LogWarning($"Destination refused virtual camera {camera.Name}: {response.StatusCode}");
            }
        }
    }

    public async Task TransferRecordingsAsync(RecordedMediaEntity recording, CancellationToken ct)
    {
        // GetTempFileName creates an empty file; the finally deletes it whether or not the
        // transfer succeeds.
        var file = Path.GetTempFileName();
        try
        {
            await DownloadAsync(recording, file, ct);
            // These times come from the file's content and go with the upload, while the container
            // gets the entry's own TriggerTime and EndTime.
            var (startTime, stopTime) = new MkvReader().FindStartAndStopTimes(File.OpenRead(file));
            var containerId = recording.ContainerId.ToString();

            if (!await recordingExportService.CreateContainerAsync(configuration.CreateUniqueCameraId(recording.CameraId), containerId, recording.TriggerTime, recording.EndTime, ct))
            {
                throw new TransferRecordingException($"Destination refused container {containerId}");
            }

            using (var upload = await recordingExportService.UploadRecordingAsync(File.OpenRead(file), containerId, $"{containerId}.{StringConstants.Mkv}",
                       Iso(startTime), Iso(stopTime), recording.RecordingTrigger, ct))
            {
                Ensure(upload, "upload of", containerId);
            }

            using (var done = await recordingExportService.TreeDoneAsync(containerId, recording.QualityLevel.ToString(CultureInfo.InvariantCulture), recording.TriggerTime, recording.EndTime, ct))
            {
                Ensure(done, "completion of", containerId);
            }

            // Set only after the container, upload and completion all succeeded, so a failed
            // transfer leaves the entry not uploaded.
            recording.RecordingUploaded = 1;
            await recordedMediaService.UpdateRecordedMediaAsync(recording);
        }
        catch (Exception e) when (e.IsNotFatal() && e is not (TransferRecordingException or OperationCanceledException))
        {
            // A TransferRecordingException from a refused step and a cancellation pass through as
            // they are. Other non-fatal errors are wrapped with the camera id and start time.
            throw new TransferRecordingException($"Could not transfer recording of {recording.CameraId} from {recording.StartTime:o}: {e.Message}", e);
        }
        finally
        {
            File.Delete(file);
        }
    }

    private async Task DownloadAsync(RecordedMediaEntity recording, string file, CancellationToken ct)
    {
        // Each value is escaped with Uri.EscapeDataString, and the times use the round-trip format
        // from Iso.
        var url = $"{StringConstants.ExportRecordingUrl}?cameraId={Uri.EscapeDataString(recording.CameraId)}&startTime={Uri.EscapeDataString(Iso(recording.StartTime))}&endTime={Uri.EscapeDataString(Iso(recording.EndTime))}";
        using var content = await HttpClientFactory.GetByteStreamAsync(url);
        await using var target = File.Create(file);
        await content.CopyToAsync(target, ct);
    }

    /// <summary>
    /// Relabels the time as UTC without converting it: a local 12:00 is written as
    /// 12:00:00.0000000Z, not shifted by the offset.
    /// </summary>
    private static string Iso(DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

    private static void Ensure(HttpResponseMessage response, string step, string containerId)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new TransferRecordingException($"Destination refused {step} container {containerId}: {response.StatusCode}");
        }
    }
}
