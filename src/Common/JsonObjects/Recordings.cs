using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

/// <summary>
/// A recording the plug-in has found and its upload state (RecordingUploaded 0 pending, 1 sent).
/// </summary>
public class RecordedMediaEntity
{
    public long Id { get; set; }
    public string CameraId { get; set; }
    public string Name { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime TriggerTime { get; set; }
    public string RecordingTrigger { get; set; }
    public int QualityLevel { get; set; }
    public int RecordingUploaded { get; set; }
    public bool RecordingCompleted { get; set; }
    public Guid ContainerId { get; set; }

    /// <summary>
    /// A duration event becomes a recording triggered at its start.
    /// </summary>
    public static implicit operator RecordedMediaEntity(RecordingInfo recording) => new()
    {
        CameraId = recording.CameraId?.Id,
        StartTime = recording.StartTime,
        EndTime = recording.EndTime,
        TriggerTime = recording.StartTime,
        RecordingTrigger = recording.RecordingTrigger,
        QualityLevel = recording.QualityLevel,
    };
}

/// <summary>
/// The recorded media (whole recordings) of a request.
/// </summary>
public class RecordedMedia
{
    public List<RecordedMediaInfo> RecordingInfo { get; set; }
}

public class RecordedMediaInfo
{
    public string RecordingId { get; set; }
    public CameraId CameraId { get; set; }
    public string StartTime { get; set; }
    public string EndTime { get; set; }
    public int QualityLevel { get; set; }
}

/// <summary>
/// The duration events (recording triggers) of a request; SequenceId names their recording.
/// </summary>
public class Recordings
{
    public IEnumerable<RecordingInfo> RecordingInfo { get; set; }
}

public class RecordingInfo
{
    public SequenceId SequenceId { get; set; }
    public CameraId CameraId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string RecordingTrigger { get; set; }
    public bool IsOngoing { get; set; }
    public int QualityLevel { get; set; }
}

public class SequenceId
{
    public string Id { get; set; }

    public override string ToString() => Id;
}

public class RecordingsRequest
{
    public List<CameraId> CameraIds { get; set; }
    public IntervalData Interval { get; set; }
    public RangeData Range { get; set; }
}
