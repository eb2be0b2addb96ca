using System.Security.Cryptography.X509Certificates;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Configuration;

/// <summary>
/// The state shared by the services for the life of the process: the stored configuration, the
/// ACS server's values from the registry, and what the start-up sequence and sign-ins find.
/// </summary>
public sealed class Configuration : IDisposable
{
    public Configuration(IRegistryService registryService)
    {
        ExternalApiKey = registryService.GetAcsServerValue(RegistryService.ExternalApiKeyName);
        ExternalApiPublicCertificatePath = registryService.GetAcsServerValue(RegistryService.ExternalApiPublicCertificatePathName);
    }

    /// <summary>
    /// The PFX file of this program's own HTTPS endpoint.
    /// </summary>
    public static string PluginCertPath { get; set; } = string.Empty;

    /// <summary>
    /// This program's own address, where ACS finds the settings page.
    /// </summary>
    public static string LocalApiIp { get; set; } = "https://127.0.0.1:62476/";

    public Config Config { get; set; } = new();

    /// <summary>
    /// The local server's name; it makes the destination's camera ids unique.
    /// </summary>
    public string CameraPrefix { get; set; }

    /// <summary>
    /// The address at which the local ACS server answered.
    /// </summary>
    public string DownloadIp { get; set; }

    public string SessionId { get; set; }

    /// <summary>
    /// The destination's sign-in token.
    /// </summary>
    public string AuthenticationToken { get; set; }

    /// <summary>
    /// The token of the user of the settings page, for audit entries.
    /// </summary>
    public string UserToken { get; set; }

    public bool MaySendTelemetryData { get; set; }

    public ScheduleList AllSchedules { get; set; } = new();

    public X509Certificate2 ServerCertificate { get; set; }

    public string ExternalApiKey { get; }

    public string ExternalApiPublicCertificatePath { get; }

    public void Dispose()
    {
        ServerCertificate?.Dispose();
        ServerCertificate = null;
    }
}
