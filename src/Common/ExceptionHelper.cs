using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Common;

public static class ExceptionHelper
{
    /// <summary>
    /// Logs an exception that ends the service, records it and sends the telemetry gathered so far;
    /// a failed send is only logged.
    /// </summary>
    public static async Task HandleExceptionAsync(Exception exception, ILogger logger, ITelemetryService telemetryService,
        TelemetryData telemetryData, string message)
    {
        logger.LogCritical(exception, message);
        telemetryData.AddOrUpdateTelemetryErrors(exception.Message, exception.StackTrace);
        try
        {
            await telemetryService.SendTelemetryEventsAndExceptionsAsync(CancellationToken.None);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            logger.LogWarning(e, "Could not send telemetry");
        }
    }
}
