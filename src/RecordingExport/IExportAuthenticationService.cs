/*
 * Declares cancellable asynchronous authentication checks that report success as a bool.
 */
namespace Landanix.Plugin.RecordingExport;

public interface IExportAuthenticationService
{
    Task<bool> AuthenticateAsync(CancellationToken ct);
    /// <summary>
    /// This overload also takes the remote endpoint and an authentication header.
    /// </summary>
    Task<bool> AuthenticateAsync(string remoteIpAddress, int remotePort, string authenticationHeader, CancellationToken ct);
}
