using System.Collections.Concurrent;

namespace Landanix.Plugin.Telemetry.Model;

/// <summary>
/// Counts and errors gathered between two telemetry sends; one instance for the whole service.
/// </summary>
public class TelemetryData
{
    private long totalNumberOfRecordingsSent;

    /// <summary>
    /// Each distinct error message with its latest stack trace and how often it occurred.
    /// </summary>
    public ConcurrentDictionary<string, (string StackTrace, int Count)> Errors { get; } = new();

    public long TotalNumberOfRecordingsSent
    {
        get => Interlocked.Read(ref totalNumberOfRecordingsSent);
        set => Interlocked.Exchange(ref totalNumberOfRecordingsSent, value);
    }

    public double TotalTimeSpentSendingRecordingsInSeconds { get; set; }

    public void AddOrUpdateTelemetryErrors(string message, string stackTrace) =>
        Errors.AddOrUpdate(message ?? string.Empty, (stackTrace, 1), (_, old) => (stackTrace, old.Count + 1));
}
