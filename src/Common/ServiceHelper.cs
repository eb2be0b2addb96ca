/*
 * Probes the local ACS server by asking for its API version, and treats any non-empty answer as
 * the server being reachable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Common;

public class ServiceHelper : GenericServiceBase<ServiceHelper>, IServiceHelper
{
    public ServiceHelper(ILogger<ServiceHelper> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public async Task<bool> GetAcsApiVersionAsync(CancellationToken ct)
    {
        try
        {
            return !string.IsNullOrEmpty(await HttpClientFactory.GetAsync<string>(StringConstants.GetApiVersionUrl, ct));
        }
        catch (Exception e) when (e.IsNotFatal() && e is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other non-fatal failure just means this
            // address gave no answer, which lets AcsScriptsHelper move on to the next certificate
            // address.
            LogDebug($"No API version from ACS: {e.Message}");
            return false;
        }
    }
}
