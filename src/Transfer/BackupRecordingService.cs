/*
 * Backs up the recordings of the selected cameras in one pass. It registers the cameras with the
 * transfer service and, for each camera, adds new recordings to the local database up to a shared
 * stop time, refreshes their quality levels and may advance the camera's previous backup time. It
 * then uploads every not-yet-uploaded recording of those cameras, with at most five uploads
 * running at once, and deletes uploaded entries older than the retention window. Cancellation is
 * logged and ends the pass, and other non-fatal errors are logged and added to telemetry instead
 * of being rethrown. InCarComponentInstalled must be set before BackupRecordingsAsync runs,
 * because each upload reads it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Camera;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Properties;
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Transfer;

public class BackupRecordingService : GenericServiceBase<BackupRecordingService>, IBackupRecordingService
{
    /// <summary>
    /// Retention window for uploaded entries, measured from StartTime: an entry that started 31
    /// days ago is removed, while one that started 29 days ago is kept.
    /// </summary>
    private const int NumberOfDaysToSaveUploadedRecordingsInDatabase = 30;
    /// <summary>
    /// Used as both the initial and the maximum count of the upload semaphore, so at most five
    /// TransferRecordingsAsync calls overlap.
    /// </summary>
    private const int MaxConcurrentRecordings = 5;
    /// <summary>
    /// Recordings whose QualityLevel equals this value are skipped by SendRecordingAsync and are
    /// never uploaded.
    /// </summary>
    private const int HighestAvailableQuality = 0;
    private readonly ITransferRecordingService transferRecordingService;
    private readonly ILogService logService;
    private readonly ICameraService cameraService;
    private readonly IRecordedMediaService recordedMediaService;

    public BackupRecordingService(ITransferRecordingService transferRecordingService,
        ILogService logService,
        ICameraService cameraService,
        IRecordedMediaService recordedMediaService,
        ILogger<BackupRecordingService> logger,
        TelemetryData telemetryData) : base(logger, telemetryData)
    {
        this.transferRecordingService = transferRecordingService;
        this.logService = logService;
        this.cameraService = cameraService;
        this.recordedMediaService = recordedMediaService;
    }

    /// <summary>
    /// When true, SendRecordingAsync skips recordings that are not marked completed; BackupService
    /// copies it from configuration before each pass.
    /// </summary>
    public bool InCarComponentInstalled { get; set; }

    public async Task BackupRecordingsAsync(List<CameraEntity> selectedCameras, CancellationToken ct)
    {
        try
        {
            await transferRecordingService.CreateCamerasAsync(selectedCameras, ct);
            // Captured once before the loop, so every camera is filled up to the same instant and
            // receives the same PreviousBackupTime.
            var stopTime = DateTime.UtcNow;
            foreach (var camera in selectedCameras)
            {
                // Order matters: UpdatePreviousBackupTimeAsync compares the not-uploaded
                // recordings against the old PreviousBackupTime, so it has to run after this step
                // has added the new ones.
                await AddNewRecordingsToDatabaseAsync(camera, stopTime, ct);
                await recordedMediaService.UpdateQualityLevelOfRecordingsAsync(camera, ct);
                await UpdatePreviousBackupTimeAsync(camera, stopTime);
            }

            // Queried after the loop, so it includes entries added by the loop as well as any that
            // earlier passes left not uploaded.
            var recordedMediaList = await recordedMediaService.GetRecordedMediaNotUploadedAsync();
            // Pending recordings of cameras that are not selected are left out and remain pending.
            var selectedCamerasRecordingsList = recordedMediaList.FindAll(r =>
                selectedCameras.Contains(c => c.CameraId == r.CameraId));
            await SendAllRecordingsAsync(selectedCamerasRecordingsList, ct);
            // Reached only if every upload succeeded; a TransferRecordingException rethrown by an
            // upload goes to the general catch below, and the cleanup is skipped.
            await RemoveExpiredUploadedRecordingsAsync();
        }
        catch (TaskCanceledException)
        {
            // Cancellation is not rethrown, so the caller goes on with its next step.
            LogInformation("Task was cancelled.");
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"{nameof(BackupRecordingsAsync)} error occurred with: {e}", e);
            AddOrUpdateTelemetryErrors(e.Message, e.StackTrace);
        }
    }

    /// <summary>
    /// Returns Never when the camera has no recorded media at all, uploaded or not; otherwise it
    /// returns PreviousBackupTime in local time, formatted with the invariant culture, then a space
    /// and the camera name.
    /// </summary>
    public async Task<string> GetLastBackupTimeAsync(CameraEntity camera)
    {
        var recordedMediaContainingCameraId = await recordedMediaService.GetRecordedMediaBelongingToCameraAsync(
            camera.CameraId);
        if (recordedMediaContainingCameraId.IsEmpty())
        {
            return StringConstants.Never;
        }

        // Convert previous backup time from UTC to local time
        var previousBackupTimeUtc = camera.PreviousBackupTime;
        var previousBackupTimeLocal = previousBackupTimeUtc.ToLocalTime();

        // Backup for each camera should be saved under its own name in the front end
        return previousBackupTimeLocal.ToString(CultureInfo.InvariantCulture) + " " + camera.Name;
    }

    /// <summary>
    /// Advances PreviousBackupTime to stopTime and saves the camera only when some not-uploaded
    /// recording of that camera ends after the current value; otherwise the camera is left
    /// untouched.
    /// </summary>
    private async Task UpdatePreviousBackupTimeAsync(CameraEntity camera, DateTime stopTime)
    {
        var recordedMediaListNotSent =
            await recordedMediaService.GetRecordedMediaNotUploadedBelongingToCameraAsync(camera.CameraId);

        if (recordedMediaListNotSent.Any(r => r.EndTime > camera.PreviousBackupTime))
        {
            // Set the current previous backup time to the time when the backup has finished
            camera.PreviousBackupTime = stopTime;
            await cameraService.UpdateCameraAsync(camera);
        }
    }

    /// <summary>
    /// An entry is removed when it is flagged as uploaded (value 1) and its StartTime plus 30 days
    /// is earlier than the current UTC time.
    /// </summary>
    private async Task RemoveExpiredUploadedRecordingsAsync()
    {
        var allRecordedMedia = await recordedMediaService.GetRecordedMediaAsync();
        var uploadedMediaList = allRecordedMedia.FindAll(r => r.RecordingUploaded == 1);
        var expiredUploadedMediaList = uploadedMediaList.FindAll(uploadedMedia =>
            uploadedMedia.StartTime.AddDays(NumberOfDaysToSaveUploadedRecordingsInDatabase) <
            DateTime.UtcNow);
        foreach (var expiredUploadedMedia in expiredUploadedMediaList)
        {
            await recordedMediaService.RemoveRecordedMediaAsync(expiredUploadedMedia.Id);
        }
    }

    /// <summary>
    /// Population errors are logged and recorded but swallowed, so the remaining cameras and the
    /// later steps still run; cancellation is rethrown to the outer handler.
    /// </summary>
    private async Task AddNewRecordingsToDatabaseAsync(CameraEntity camera, DateTime stopTime, CancellationToken ct)
    {
        try
        {
            await recordedMediaService.GetRecordedMediaAndPopulateDatabaseAsync(camera, stopTime, ct);
        }
        catch (TaskCanceledException)
        {
            throw;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError("Could not add new recordings to local database");
            LogError(e.Message);
            AddOrUpdateTelemetryErrors(e.Message, e.StackTrace);
        }
    }

    /// <summary>
    /// The telemetry counter goes up only after TransferRecordingsAsync returns without throwing;
    /// skipped recordings are neither counted nor logged as upload attempts.
    /// </summary>
    private async Task SendRecordingAsync(RecordedMediaEntity recording, CancellationToken ct)
    {
        if (InCarComponentInstalled && !recording.RecordingCompleted)
        {
            LogDebug("Skipping trying send recordings when InCar is installed and recording is not complete.");
            return;
        }

        try
        {
            if (recording.QualityLevel == HighestAvailableQuality)
            {
                LogDebug("Skipping highest quality of recordings.");
                return;
            }

            LogInformation($"Trying to upload recording from camera {recording.CameraId}\n\t" +
                           $"StartTime: {recording.StartTime}\n\t" +
                           $"EndTime: {recording.EndTime}\n\t" +
                           $"TriggerStartTime: {recording.TriggerTime}");
            await transferRecordingService.TransferRecordingsAsync(recording, ct);
            // Uploads run concurrently, so the read and write of the count are taken together.
            lock (TelemetryData) TelemetryData.TotalNumberOfRecordingsSent++;
        }
        catch (TransferRecordingException e)
        {
            LogWarning(e.Message);
            // The event log text is looked up in the default language, not the current culture;
            // the rethrow then faults Task.WhenAll in SendAllRecordingsAsync.
            await logService.PostEventLogAsync(Localization.CouldNotConnectToDestination,
                Localization.ResourceManager.GetString("CouldNotConnectToDestination",
                    CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode))!);
            throw;
        }
        catch (TaskCanceledException)
        {
            throw;
        }
    }

    /// <summary>
    /// Select is lazy, so Task.WhenAll starts one task per recording, and each task waits on the
    /// semaphore before sending. The elapsed time is added to telemetry only when every task
    /// succeeds, because an exception from WhenAll skips the rest of the method.
    /// </summary>
    private async Task SendAllRecordingsAsync(IList<RecordedMediaEntity> recordedMedia, CancellationToken ct)
    {
        Stopwatch stopwatch = new();
        stopwatch.Start();
        var totalOfNumberOfRecordings = recordedMedia.Count;
        LogInformation($"Starting sending {totalOfNumberOfRecordings} recordings.");
        using var throttleUploadSemaphore = new SemaphoreSlim(MaxConcurrentRecordings, MaxConcurrentRecordings);
        var tasks = recordedMedia.Select(async recording =>
        {
            // Placed before the try, so a cancelled wait never releases a slot that it never
            // acquired.
            await throttleUploadSemaphore.WaitAsync(ct);
            try
            {
                await SendRecordingAsync(recording, ct);
            }
            finally
            {
                throttleUploadSemaphore.Release();
            }
        });
        // All tasks finish before the using block disposes the semaphore, so no Release call
        // reaches a disposed semaphore.
        await Task.WhenAll(tasks);
        stopwatch.Stop();
        TelemetryData.TotalTimeSpentSendingRecordingsInSeconds += stopwatch.Elapsed.TotalSeconds;
        LogInformation(
            $"It took {stopwatch.Elapsed.TotalSeconds} seconds to send {totalOfNumberOfRecordings} recordings");
    }
}
