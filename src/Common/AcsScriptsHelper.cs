using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Landanix.Plugin.Configuration;

namespace Landanix.Plugin.Common;

public static class AcsScriptsHelper
{
    /// <summary>
    /// Sets DownloadIp to the first address of the server's certificate at which ACS tells its API
    /// version; it stays unset when none answers.
    /// </summary>
    public static async Task AssignAcsIpAddressAsync(IServiceProvider serviceProvider, CancellationToken ct)
    {
        var configuration = serviceProvider.GetRequiredService<Configuration.Configuration>();
        var certificateService = serviceProvider.GetRequiredService<ICertificateService>();
        var serviceHelper = serviceProvider.GetRequiredService<IServiceHelper>();
        if (!certificateService.TryGetServerCertificate())
        {
            return;
        }

        foreach (var ipAddress in certificateService.GetIpAddressesFromCertificate(configuration.ServerCertificate))
        {
            configuration.DownloadIp = ipAddress;
            if (await serviceHelper.GetAcsApiVersionAsync(ct))
            {
                return;
            }
        }

        configuration.DownloadIp = null;
    }
}
