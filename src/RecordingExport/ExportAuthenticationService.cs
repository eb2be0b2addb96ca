/*
 * Signs in to the export server by sending a GET that carries an authentication header. When the
 * reply includes the token header, the service stores the header's first value in the shared
 * configuration for later export calls. Two public overloads feed one private helper: the first
 * takes the address, port and header explicitly, and the second reads them from the loaded config.
 * An empty header value, a null response or a reply without the token header logs a warning and
 * returns false.
 */
namespace Landanix.Plugin.RecordingExport;

using Landanix.Plugin.Common;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Microsoft.Extensions.Logging;

public class ExportAuthenticationService(
    IHttpClientFactory httpClientFactory,
    ILogger<ExportAuthenticationService> logger,
    global::Landanix.Plugin.Configuration.Configuration configuration)
    : IExportAuthenticationService
{
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
    private readonly ILogger<ExportAuthenticationService> logger = logger;
    private readonly global::Landanix.Plugin.Configuration.Configuration configuration = configuration;

    public async Task<bool> AuthenticateAsync(string remoteIpAddress, int remotePort, string authenticationHeader, CancellationToken ct)
    {
        return await TryGetAuthenticateExportServerAsync(remoteIpAddress, remotePort, authenticationHeader, ct);
    }

    public async Task<bool> AuthenticateAsync(CancellationToken ct)
    {
        return await TryGetAuthenticateExportServerAsync(configuration.Config.UploadIp, configuration.Config.UploadPort, configuration.Config.AuthHeaderValue, ct);
    }

    private async Task<bool> TryGetAuthenticateExportServerAsync(string remoteIpAddress, int remotePort, string authenticationHeaderValue, CancellationToken ct)
    {
        // An empty header value stops the method here, so no network request is made.
        if (string.IsNullOrEmpty(authenticationHeaderValue))
        {
            logger.LogWarning("Authentication header value is empty.");
            return false;
        }

        var headers = new Dictionary<string, string>
        {
            { StringConstants.AuthHeaderKey, authenticationHeaderValue }
        };

        // The remote address and port go to the factory alongside the relative URL, and the
        // response is disposed when the method returns.
        using var response = await httpClientFactory.GetAsync(StringConstants.RecordingAuthenticationUrl, headers, ct, remoteIpAddress, remotePort);

        if (response != null)
        {
            // The status code is not checked, so the presence of the token header alone counts as
            // success.
            if (response.Headers.TryGetValues(StringConstants.AuthToken, out var authTokenValues))
            {
                logger.LogInformation("Successful authentication to destination machine");
                // If the header holds several values, only the first is kept, and it replaces any
                // earlier token.
                configuration.AuthenticationToken = authTokenValues.FirstOrDefault();
                return true;
            }
        }

        logger.LogWarning("unsuccessful authentication to destination machine");
        return false;
    }
}
