/*
 * Keeps a local store of camera recordings in step with a remote recording server. For a camera
 * and a time window, it sends one request body in two parallel POSTs: one returns recorded media
 * (recording ids, time strings, quality levels), the other returns duration events keyed by
 * sequence id. The duration events are corrected in place with the recorded media's start and end
 * times and quality, then turned into entities and added through the injected repository. A second
 * pass fills in quality levels still zero on stored, not-uploaded recordings, and the query
 * methods filter repository results in memory.
 */
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Repositories;
using System.Text.Json;

namespace Landanix.Plugin.Transfer;

public class RecordedMediaService : GenericServiceBase<RecordedMediaService>, IRecordedMediaService
{
    /// <summary>
    /// Read only for its InCarComponentInstalled flag, which decides whether ongoing events are
    /// stored.
    /// </summary>
    private readonly Configuration.Configuration configuration;
    private readonly IRecordedMediaRepository recordedMediaRepository;


    public RecordedMediaService(IHttpClientFactory httpClientFactory, ILogger<RecordedMediaService> logger, IServiceProvider serviceProvider, Configuration.Configuration configuration, IRecordedMediaRepository recordedMediaRepository) : base(logger, httpClientFactory)
    {
        this.configuration = configuration;
        this.recordedMediaRepository = recordedMediaRepository;
    }

    /// <summary>
    /// Loads every stored recording and filters in memory, so cost grows with the whole table; no
    /// match gives an empty list.
    /// </summary>
    public async Task<List<RecordedMediaEntity>> GetRecordedMediaBelongingToCameraAsync(string cameraId)
    {
        var recordedMedia = await recordedMediaRepository.GetRecordedMediaAsync();
        return recordedMedia.FindAll(r => r.CameraId == cameraId);
    }

    public async Task<List<RecordedMediaEntity>> GetRecordedMediaAsync()
    {
        return await recordedMediaRepository.GetRecordedMediaAsync();
    }

    public async Task<List<RecordedMediaEntity>> GetRecordedMediaNotUploadedAsync()
    {
        var recordedMedia = await recordedMediaRepository.GetRecordedMediaAsync();
        // A RecordingUploaded value of zero marks a recording not yet uploaded.
        return recordedMedia.FindAll(r => r.RecordingUploaded == 0);
    }

    public async Task<List<RecordedMediaEntity>> GetRecordedMediaNotUploadedBelongingToCameraAsync(string cameraId)
    {
        // Unlike the camera lookup above, this narrows by camera in the repository first, then
        // filters for not-uploaded in memory.
        var recordedMedia = await recordedMediaRepository.GetRecordedMediasBelongingToCameraAsync(cameraId);
        return recordedMedia.FindAll(r => r.RecordingUploaded == 0);
    }

    public async Task<bool> UpdateRecordedMediaAsync(RecordedMediaEntity recordedMediaEntity)
    {
        return await recordedMediaRepository.UpdateRecordedMediaAsync(recordedMediaEntity);
    }

    public async Task<bool> RemoveRecordedMediaAsync(long id)
    {
        return await recordedMediaRepository.RemoveRecordedMediaAsync(id);
    }

    /// <summary>
    /// Looks up each not-uploaded recording of the camera with quality level zero on the server and
    /// stores the level the server reports.
    /// </summary>
    public async Task UpdateQualityLevelOfRecordingsAsync(CameraEntity camera, CancellationToken ct)
    {
        try
        {
            // Zero quality marks a recording stored before the server gave it a level; this pass
            // fills it in.
            var recordedMedia = await this.GetRecordedMediaNotUploadedBelongingToCameraAsync(camera.CameraId);
            var recordingsWithQualityLevelZero = recordedMedia.FindAll(recording => recording.QualityLevel == 0);

            foreach (var recording in recordingsWithQualityLevelZero)
            {
                LogWarning("Found recording with quality level zero.\n\tCamera name: " + recording.Name + "\n\t" + $"StartTime: {recording.StartTime}\n\t" + $"EndTime: {recording.EndTime}\n\t" + $"RecordingTrigger{recording.RecordingTrigger}");
                var recordingsRequest = GetRecordingRequest(camera.CameraId, recording.StartTime, recording.EndTime);
                // Both POSTs are started before either is awaited so they run concurrently; the
                // awaits after WhenAll only read finished results.
                var getRecordedMediaResponseTask = HttpClientFactory.PostAsync<RecordedMedia, RecordingsRequest>(StringConstants.GetRecordedMediaUrl, recordingsRequest, ct);
                var getRecordingsResponseTask = HttpClientFactory.PostAsync<Recordings, RecordingsRequest>(StringConstants.GetRecordingsUrl, recordingsRequest, ct);
                await Task.WhenAll(getRecordedMediaResponseTask, getRecordingsResponseTask);
                var recordingsList = await getRecordedMediaResponseTask;
                var durationEventsList = await getRecordingsResponseTask;

                // FormatException is not caught here, so a missing body ends the loop and reaches
                // the caller, while a JsonException from either POST is caught below and also
                // skips every remaining recording.
                if (durationEventsList is null || recordingsList is null)
                {
                    throw new FormatException("No body found in response");
                }
                if (!durationEventsList.RecordingInfo.Any())
                {
                    LogDebug($"No recordings found for {camera.Name} in interval {recording.StartTime} to {recording.EndTime}");
                    // An empty reply skips only this recording; the next pass tries it again.
                    continue;
                }
                // Two-step join: the duration event must match start, end and trigger exactly,
                // then its sequence id is looked up as a recording id in the recorded media list.
                var recordingInfo = durationEventsList.RecordingInfo.FirstOrDefault(r => r.StartTime == recording.StartTime && r.EndTime == recording.EndTime && r.RecordingTrigger == recording.RecordingTrigger);
                var recordedMediaInfo = recordingsList.RecordingInfo.FirstOrDefault(t => t.RecordingId == recordingInfo?.SequenceId.Id);

                // With no match the quality stays zero, so the recording is selected again on the
                // next call.
                if (recordedMediaInfo == null)
                {
                    LogError("Could not find matching recording id");
                }
                else
                {
                    recording.QualityLevel = recordedMediaInfo.QualityLevel;
                    // The bool result of the update is not checked.
                    await UpdateRecordedMediaAsync(recording);
                }
            }
        }
        catch (JsonException e)
        {
            LogError("Could not parse responses as recorded media/recordings " + e.Message);
        }
    }

    public async Task GetRecordedMediaAndPopulateDatabaseAsync(CameraEntity camera, DateTime stopTime, CancellationToken ct)
    {
        // The window runs from the camera's last backup time to stopTime, so each call only asks
        // for what is new since that backup.
        var recordingsRequest = GetRecordingRequest(camera.CameraId, camera.PreviousBackupTime, stopTime);
        // Both helpers turn a JSON parse failure into null, which the guard below reports as no
        // new recordings.
        var getRecordingsTask = GetRecordingsAsync(recordingsRequest, ct);
        var getDurationEventsTask = GetDurationEventsAsync(recordingsRequest, ct);

        await Task.WhenAll(getRecordingsTask, getDurationEventsTask);
        var recordingsList = await getRecordingsTask;
        var durationEventsList = await getDurationEventsTask;

        if (recordingsList == null || durationEventsList == null || recordingsList.RecordingInfo == null || durationEventsList.RecordingInfo == null)
        {
            LogInformation("No new recordings or duration events returned from ACS");
            return;
        }

        // This must run before the ongoing filter and entity creation, because it rewrites start
        // times, end times and quality on the duration events those steps read.
        SetRecordingsStartAndEndTimes(recordingsList, durationEventsList);
        if (!configuration.Config.InCarComponentInstalled)
        {
            // Without the in-car component, only completed events are stored.
            durationEventsList.RecordingInfo = durationEventsList.RecordingInfo.Where(d => d.IsOngoing == false);
        }
        // If every returned event is still ongoing and the in-car component is absent, nothing is
        // stored and this returns.
        if (durationEventsList.RecordingInfo.IsEmpty())
        {
            LogDebug($"No recordings found for {camera.Name} in interval {camera.PreviousBackupTime} to {stopTime}");
            return;
        }

        await CreateRecordedMediaEntityAndPopulateDatabaseAsync(stopTime, durationEventsList, camera);
    }

    private async Task<RecordedMedia> GetRecordingsAsync(RecordingsRequest? recordingsRequest, CancellationToken ct)
    {
        try
        {
            return await HttpClientFactory.PostAsync<RecordedMedia, RecordingsRequest>(StringConstants.GetRecordedMediaUrl, recordingsRequest, ct);
        }
        catch (JsonException e)
        {
            LogError("Could not parse responses as RecordedMedia (Recordings) " + e.Message);
            return null;
        }
    }

    private async Task<Recordings> GetDurationEventsAsync(RecordingsRequest? recordingsRequest, CancellationToken ct)
    {
        try
        {
            return await HttpClientFactory.PostAsync<Recordings, RecordingsRequest>(StringConstants.GetRecordingsUrl, recordingsRequest, ct);
        }
        catch (JsonException e)
        {
            LogError("Could not parse responses as Recordings (DurationEvents) " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// A sequence id can span several duration events. The earliest-starting event of a sequence
    /// takes the recording's start time, and the latest-ending one takes its end time unless still
    /// ongoing. For example, events A (10:00–10:05) and B (10:05–10:10) under sequence 7, with
    /// recording 7 reporting 09:59:58 to 10:10:03, leave A starting at 09:59:58 and B ending at
    /// 10:10:03; both get recording 7's quality level.
    /// </summary>
    private void SetRecordingsStartAndEndTimes(RecordedMedia recordingsList, Recordings durationEventsList)
    {
        var orderByStartTimeRecordingsList = recordingsList.RecordingInfo.OrderBy(r => r.StartTime);
        var orderByStartTimeDurationEventsList = durationEventsList.RecordingInfo.OrderBy(d => d.StartTime);
        var orderByEndTimeDurationEventsList = durationEventsList.RecordingInfo.OrderByDescending(d => d.EndTime);
        foreach (var durationEvent in durationEventsList.RecordingInfo)
        {
            // Events whose sequence id has no recording are skipped and keep their own times and
            // quality.
            var recording = orderByStartTimeRecordingsList.FirstOrDefault(t => t.RecordingId == durationEvent.SequenceId.Id);
            if (recording is null)
            {
                LogInformation($"Could not find matching recording id with sequence id: {durationEvent.SequenceId}");
                continue;
            }
            var firstDurationEvent = orderByStartTimeDurationEventsList.FirstOrDefault(f => f.SequenceId.Id == durationEvent.SequenceId.Id);
            if (firstDurationEvent is null)
            {
                LogInformation($"Could not find matching sequence id for firstDurationEvent with sequence id: {durationEvent.SequenceId}");
                continue;
            }
            var lastDurationEvent = orderByEndTimeDurationEventsList.FirstOrDefault(d => d.SequenceId.Id == durationEvent.SequenceId.Id);
            if (lastDurationEvent is null)
            {
                LogInformation($"Could not find matching sequence id for lastDurationEvent with sequence id: {durationEvent.SequenceId}");
                continue;
            }

            if (durationEvent.Equals(firstDurationEvent))
            {
                UpdateRecordingStartTime(recording, durationEvent);
            }
            if (durationEvent.Equals(lastDurationEvent) && !durationEvent.IsOngoing)
            {
                UpdateRecordingEndTime(recording, durationEvent);
            }
            // Copied to every matched event, not only the first or last, so each stored entity
            // carries the recording's quality.
            durationEvent.QualityLevel = recording.QualityLevel;
        }
    }

    private async Task CreateRecordedMediaEntityAndPopulateDatabaseAsync(DateTime stopTime, Recordings durationEventsList, CameraEntity camera)
    {
        foreach (var durationEvent in durationEventsList.RecordingInfo)
        {
            var recordedMediaEntity = CreateRecordedMediaEntity(stopTime, durationEvent, camera);
            await PopulateRecordedMediaDatabaseAsync(recordedMediaEntity);
        }
    }

    private async Task PopulateRecordedMediaDatabaseAsync(RecordedMediaEntity recordedMediaEntity)
    {
        await recordedMediaRepository.AddRecordedMediaAsync(recordedMediaEntity);
    }

    private static void UpdateRecordingStartTime(RecordedMediaInfo? recording, RecordingInfo durationEvent)
    {
        if (recording.StartTime != null)
        {
            // The recorded media times are strings parsed with the current culture; a null string
            // leaves the event time unchanged, and an unparseable one throws FormatException,
            // which these methods do not catch.
            durationEvent.StartTime = DateTime.Parse(recording.StartTime, System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    private static void UpdateRecordingEndTime(RecordedMediaInfo? recording, RecordingInfo durationEvent)
    {
        if (recording.EndTime != null)
        {
            durationEvent.EndTime = DateTime.Parse(recording.EndTime, System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    private static RecordedMediaEntity? CreateRecordedMediaEntity(DateTime stopTime, RecordingInfo durationEvent, CameraEntity camera)
    {
        // Converts the duration event into an entity through a conversion defined on these types;
        // the fields set below override what it copied.
        RecordedMediaEntity recordedMediaEntity = durationEvent;
        if (durationEvent.IsOngoing)
        {
            // We are still recording (happens when enabled InCarComponent), so only get the time since last backup
            recordedMediaEntity.StartTime = durationEvent.StartTime < camera.PreviousBackupTime ? camera.PreviousBackupTime : durationEvent.StartTime;
            // Example: an event still running since 09:00, with last backup 10:00 and stopTime
            // 10:30, is stored as 10:00–10:30, so only the part since the last backup is stored.
            recordedMediaEntity.EndTime = stopTime;
        }
        else
        {
            // Only events that have ended are marked complete and keep their own end time.
            recordedMediaEntity.RecordingCompleted = true;
            recordedMediaEntity.EndTime = durationEvent.EndTime;
        }

        recordedMediaEntity.Name = camera.Name;
        recordedMediaEntity.ContainerId = Guid.NewGuid(); // The ContainerId does need to be unique for every recording
        return recordedMediaEntity;
    }

    /// <summary>
    /// A null camera id yields a null request rather than an exception; callers pass it on as is.
    /// </summary>
    private static RecordingsRequest? GetRecordingRequest(string? cameraId, DateTimeOffset startTime, DateTimeOffset stopTime)
    {
        if (cameraId is null)
        {
            return null;
        }

        List<CameraId> cameraIdList = new()
        {
            new CameraId()
            {
                Id = cameraId
            }
        };

        // The request covers one camera, and a range from index 0 with int.MaxValue elements asks
        // for every match in one page.
        var recordingsRequest = new RecordingsRequest
        {
            CameraIds = cameraIdList,
            Interval = new IntervalData
            {
                StartTime = startTime,
                StopTime = stopTime
            },
            Range = new RangeData
            {
                StartIndex = 0,
                NumberOfElements = int.MaxValue
            }
        };
        return recordingsRequest;
    }
}
