using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common;
using Landanix.Plugin.Repositories;

namespace Landanix.Plugin.Configuration;

public class ConfigurationService : GenericServiceBase<ConfigurationService>, IConfigurationService
{
    private readonly Configuration configuration;
    private readonly IRegistryService registryService;
    private readonly IConfigRepository configRepository;

    public ConfigurationService(ILogger<ConfigurationService> logger, IHttpClientFactory httpClientFactory, Configuration configuration,
        IRegistryService registryService, IConfigRepository configRepository) : base(logger, httpClientFactory)
    {
        this.configuration = configuration;
        this.registryService = registryService;
        this.configRepository = configRepository;
    }

    public Task<string> GetServerNameAsync(CancellationToken ct) => GetTextAsync(StringConstants.GetServerNameUrl, ct);

    public Task<string> GetServerLanguageAsync(CancellationToken ct) => GetTextAsync(StringConstants.GetServerLanguageUrl, ct);

    public bool ProxyEnvironmentVariablesIsSet() =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTP_PROXY")) ||
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY"));

    public bool ValidateServerConfiguration() =>
        !string.IsNullOrEmpty(registryService.GetAcsServerValue(RegistryService.ExternalApiKeyName)) &&
        !string.IsNullOrEmpty(registryService.GetAcsServerValue(RegistryService.ExternalApiPublicCertificatePathName)) &&
        !string.IsNullOrEmpty(registryService.GetAcsServerValue(RegistryService.ExternalApiPortName));

    public async Task SetInCarComponentInstalledAsync()
    {
        configuration.Config.InCarComponentInstalled = registryService.IsInCarComponentInstalled();
        var stored = await configRepository.GetConfigEntityFromIdAsync(configuration.Config.Id);
        if (stored != null && stored.InCarComponentInstalled != configuration.Config.InCarComponentInstalled)
        {
            stored.InCarComponentInstalled = configuration.Config.InCarComponentInstalled;
            await configRepository.UpdateConfigAsync(stored);
        }
    }

    /// <summary>
    /// Null when the server does not answer.
    /// </summary>
    private async Task<string> GetTextAsync(string url, CancellationToken ct)
    {
        try
        {
            return await HttpClientFactory.GetAsync<string>(url, ct);
        }
        catch (Exception e) when (e.IsNotFatal() && e is not OperationCanceledException)
        {
            LogWarning($"No answer from ACS at {configuration.DownloadIp}: {e.Message}");
            return null;
        }
    }
}
