using Microsoft.Win32;

namespace Landanix.Plugin.Configuration;

/// <summary>
/// Reads the ACS server's values from HKLM, where the server's installation writes them.
/// </summary>
public class RegistryService : IRegistryService
{
    public const string AcsServerRegistryKey = @"Software\Axis Communications\Axis Camera Station Server";
    public const string ExternalApiKeyName = "ExternalApiKey";
    public const string ExternalApiPublicCertificatePathName = "ExternalApiPublicCertificatePath";
    public const string ExternalApiPortName = "ExternalApiPort";
    public const string NatsAddressName = "NatsAddress";
    public const string InCarComponentKey = AcsServerRegistryKey + @"\InCarComponent";

    public string GetAcsServerValue(string name)
    {
        using var key = Registry.LocalMachine?.OpenSubKey(AcsServerRegistryKey);
        return key?.GetValue(name)?.ToString();
    }

    public bool IsInCarComponentInstalled()
    {
        using var key = Registry.LocalMachine?.OpenSubKey(InCarComponentKey);
        return key != null;
    }
}
