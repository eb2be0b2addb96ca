using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Telemetry;

public interface ITelemetryService : IDisposable
{
    /// <summary>
    /// Reads from ACS whether telemetry may be sent.
    /// </summary>
    Task UpdateTelemetryConfigAsync(CancellationToken ct);

    /// <summary>
    /// Sends the gathered counts and errors, when sending is allowed.
    /// </summary>
    Task SendTelemetryEventsAndExceptionsAsync(CancellationToken ct);
}
