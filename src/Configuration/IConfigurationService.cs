using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Configuration;

public interface IConfigurationService
{
    /// <summary>
    /// Empty or null when the local server does not answer.
    /// </summary>
    Task<string> GetServerNameAsync(CancellationToken ct);
    Task<string> GetServerLanguageAsync(CancellationToken ct);
    bool ProxyEnvironmentVariablesIsSet();
    /// <summary>
    /// True when the registry holds the ACS server's values the plug-in needs.
    /// </summary>
    bool ValidateServerConfiguration();
    /// <summary>
    /// Stores in Config whether the in-car component is installed.
    /// </summary>
    Task SetInCarComponentInstalledAsync();
}
