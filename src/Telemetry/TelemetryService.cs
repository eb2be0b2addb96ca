/*
 * Reads the server's telemetry permission into the shared configuration and, when it is allowed,
 * posts a snapshot of the shared TelemetryData counts and errors. After a successful post it takes
 * away only what was sent, so anything added while the post was in flight stays for the next send.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common;
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Telemetry;

/// <summary>
/// Sends the gathered counts and errors to ACS when the server's telemetry setting allows it.
/// </summary>
public class TelemetryService : GenericServiceBase<TelemetryService>, ITelemetryService
{
    private readonly Configuration.Configuration configuration;

    public TelemetryService(ILogger<TelemetryService> logger, TelemetryData telemetryData, IHttpClientFactory httpClientFactory,
        Configuration.Configuration configuration) : base(logger, telemetryData, httpClientFactory)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// An unreadable setting leaves sending off.
    /// </summary>
    public async Task UpdateTelemetryConfigAsync(CancellationToken ct)
    {
        try
        {
            var settings = await HttpClientFactory.GetAsync<TelemetrySettingsDto>(StringConstants.GetTelemetrySettingsUrl, ct);
            // A missing body, or no setting in it, means no sending.
            configuration.MaySendTelemetryData = settings?.MayShareAnonymousData ?? false;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogWarning($"Could not read telemetry settings from ACS {e.Message}");
            configuration.MaySendTelemetryData = false;
        }
    }

    /// <summary>
    /// Sent counts and errors start again from zero; a failed send keeps them for the next one.
    /// </summary>
    public async Task SendTelemetryEventsAndExceptionsAsync(CancellationToken ct)
    {
        // While sending is not allowed, nothing is sent or cleared, so the counts keep growing
        // until a later send.
        if (!configuration.MaySendTelemetryData)
        {
            return;
        }

        // A snapshot, so the report and the removal after the post use the same entries.
        var errors = TelemetryData.Errors.ToArray();
        var report = new TelemetryReport
        {
            PluginId = StringConstants.ComponentId,
            TotalNumberOfRecordingsSent = TelemetryData.TotalNumberOfRecordingsSent,
            TotalTimeSpentSendingRecordingsInSeconds = TelemetryData.TotalTimeSpentSendingRecordingsInSeconds,
            Errors = errors.Select(e => new TelemetryError { Message = e.Key, StackTrace = e.Value.StackTrace, Count = e.Value.Count }).ToList(),
        };

        if (await HttpClientFactory.PostAsync(StringConstants.SendTelemetryUrl, report, ct))
        {
            // Subtracts rather than resets: with 10 sent and 3 more counted during the post, 3
            // remain.
            TelemetryData.TotalNumberOfRecordingsSent -= report.TotalNumberOfRecordingsSent;
            TelemetryData.TotalTimeSpentSendingRecordingsInSeconds -= report.TotalTimeSpentSendingRecordingsInSeconds;
            foreach (var error in errors)
            {
                // Removes an entry only if its stack trace and count still equal the snapshot. An
                // entry updated during the post, say from count 2 to 3, stays with count 3.
                TelemetryData.Errors.TryRemove(error);
            }
        }
    }

    /// <summary>
    /// Holds nothing that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class TelemetryReport
    {
        public string PluginId { get; init; }
        public long TotalNumberOfRecordingsSent { get; init; }
        public double TotalTimeSpentSendingRecordingsInSeconds { get; init; }
        public List<TelemetryError> Errors { get; init; }
    }

    private sealed class TelemetryError
    {
        public string Message { get; init; }
        public string StackTrace { get; init; }
        public int Count { get; init; }
    }
}
