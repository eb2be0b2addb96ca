/*
 * Logs in to an export server by sending a configured header value, and when the reply carries an
 * auth-token header it stores that token in the configuration. Both public overloads pass into one
 * private method; the parameterless one reads the server URI and header value from configuration.
 */
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using System.Collections.Generic;

namespace Landanix.Plugin.DataExport
{
    /// <summary>
    /// Service for Axis API communication and authentication for data exports.
    /// </summary>
    public class ExportAuthenticationService : GenericServiceBase<ExportAuthenticationService>, IExportAuthenticationService
    {
        /// <summary>
        /// Its AuthenticationToken is written here on a successful login, and the export and
        /// event-category services in this document send that property in their auth-token header.
        /// </summary>
        private readonly Configuration.Configuration configuration;

        public ExportAuthenticationService(IHttpClientFactory httpClientFactory,
                                          ILogger<ExportAuthenticationService> logger,
                                          Configuration.Configuration configuration) : base(logger, httpClientFactory)
        {
            this.configuration = configuration;
        }

        public async Task<bool> AuthenticateAsync(string remoteServerUri, string authenticationHeader, CancellationToken ct)
        {
            return await TryGetAuthenticateExportServerAsync(remoteServerUri, authenticationHeader, ct);
        }

        public async Task<bool> AuthenticateAsync(CancellationToken ct)
        {
            return await TryGetAuthenticateExportServerAsync(configuration.Config.RemoteServerUri, configuration.Config.AuthHeaderValue, ct);
        }

        /// <summary>
        /// Tries to get authentication information from remote server
        /// by sending an authentication header key.
        /// </summary>
        /// <returns>Returns  whether export server login was successful or not.</returns>
        private async Task<bool> TryGetAuthenticateExportServerAsync(string remoteServerUri, string authenticationHeaderValue, CancellationToken ct)
        {
            // A null or empty header value fails at once, with no request sent.
            if (string.IsNullOrEmpty(authenticationHeaderValue))
            {
                LogWarning("Authentication header value is empty.");
                return false;
            }

            var headers = new Dictionary<string, string>() 
            {
                { StringConstants.AuthHeaderKey, authenticationHeaderValue }
            };

            using var httpResponse = await HttpClientFactory.GetAsync(
                StringConstants.RecordingAuthenticationUrl,
                remoteServerUri,
                headers,
                ct);

            // A null response, or one without the token header, counts as failure, and any token
            // already stored is left as it was. When the header repeats, only its first value is
            // kept.
            if (httpResponse != null && httpResponse.Headers.TryGetValues(StringConstants.AuthToken, out IEnumerable<string>? headerTokenValues))
            {
                LogInformation("Successful authentication to destination machine");
                configuration.AuthenticationToken = headerTokenValues.FirstOrDefault();
                return true;
            }

            LogWarning("unsuccessful authentication to destination machine");
            return false;
        }
    }
}
