/*
 * Declares recording export steps: creating a virtual camera, creating a container for a user over
 * a trigger-on/off window, uploading a recording stream into a container, and a tree-done call
 * with a quality level. Only CreateContainerAsync reports a bool; the others return the raw HTTP
 * response.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Connections;

namespace Landanix.Plugin.DataExport;

public interface IRecordingExportService
{
    Task<HttpResponseMessage> CreateVirtualCameraAsync(string cameraName, string cameraId, CancellationToken ct);

    Task<bool> CreateContainerAsync(string userId, string containerId, DateTime triggerOnTime, DateTime triggerOffTime, CancellationToken ct);

    /// <summary>
    /// Start and stop times arrive here as strings, unlike the DateTime windows of the other calls.
    /// </summary>
    Task<HttpResponseMessage> UploadRecordingAsync(Stream recordingStream, string containerId, string fileName, string startTime, string stopTime, string recordingTrigger, CancellationToken ct);

    Task<HttpResponseMessage> TreeDoneAsync(string containerName, string qualityLevel,DateTime triggerOnTime, DateTime triggerOffTime,  CancellationToken ct);
}
