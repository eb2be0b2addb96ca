namespace Landanix.Plugin.RecordingExport;

/// <summary>
/// Exports recordings to a remote archive: create the virtual camera and container, upload footage,
/// then mark the export complete with TreeDoneAsync.
/// </summary>
public interface IRecordingExportService
{
    Task<HttpResponseMessage> CreateVirtualCameraAsync(string cameraName, string cameraId, CancellationToken ct);
    Task<bool> CreateContainerAsync(string userId, string containerId, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct);
    /// <summary>
    /// Start and stop times are passed as strings.
    /// </summary>
    Task<HttpResponseMessage> UploadRecordingAsync(Stream recordingStream, string containerId, string fileName, string startTime, string stopTime, string recordingTrigger, CancellationToken ct);
    Task<HttpResponseMessage> TreeDoneAsync(string containerName, string qualityLevel, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct);
}
