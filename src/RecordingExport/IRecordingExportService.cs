using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Connections.Extensions;

namespace Landanix.Plugin.RecordingExport
{
    /// <summary>
    /// Export-server calls; each one needs the token obtained by an earlier sign-in.
    /// Exports recordings to a remote archive: create the virtual camera and container, upload footage,
    /// then mark the export complete with TreeDoneAsync.
    /// </summary>
    public interface IRecordingExportService
    {
        /// <summary>
        /// Returns only whether the container creation succeeded.
        /// </summary>
        Task<bool> CreateContainerAsync(string userId, string containerId, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct);

        Task<HttpResponseMessage> CreateVirtualCameraAsync(string cameraName, string cameraId, CancellationToken ct);

        /// <summary>
        /// The caller gives the file name, which becomes the last path segment under the container.
        /// </summary>
        Task<HttpResponseMessage> UploadRecordingAsync(Stream recordingStream, string containerId, string fileName, string? startTime, string? stopTime, string recordingTrigger, CancellationToken ct);

        Task<HttpResponseMessage> TreeDoneAsync(string containerName, string qualityLevel, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct);
    }
}
