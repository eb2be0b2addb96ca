namespace Landanix.Plugin.Configuration;

/// <summary>
/// The ACS server's values that its installation leaves in the registry.
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// A value of the ACS server's key, or null when the key or value is missing.
    /// </summary>
    string GetAcsServerValue(string name);

    bool IsInCarComponentInstalled();
}
