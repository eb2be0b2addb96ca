using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Transfer;

public interface ITransferRecordingService
{
    /// <summary>
    /// A virtual camera on the destination for each camera.
    /// </summary>
    Task CreateCamerasAsync(List<CameraEntity> cameras, CancellationToken ct);

    /// <summary>
    /// Sends one recording to the destination and marks it uploaded; throws
    /// TransferRecordingException when it fails.
    /// </summary>
    Task TransferRecordingsAsync(RecordedMediaEntity recording, CancellationToken ct);
}

/// <summary>
/// A recording could not be sent to the destination.
/// </summary>
public class TransferRecordingException : Exception
{
    public TransferRecordingException() { }
    public TransferRecordingException(string message) : base(message) { }
    public TransferRecordingException(string message, Exception innerException) : base(message, innerException) { }
}
