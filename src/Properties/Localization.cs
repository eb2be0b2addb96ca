using System.Globalization;
using System.Resources;

namespace Landanix.Plugin.Properties;

/// <summary>
/// Strongly typed access to Localization.resx; Culture is the server's language.
/// </summary>
public static class Localization
{
    private static ResourceManager resourceManager;

    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("Landanix.Plugin.Properties.Localization", typeof(Localization).Assembly);

    public static CultureInfo Culture { get; set; }

    public static string ConfigurationFileMissing => ResourceManager.GetString(nameof(ConfigurationFileMissing), Culture);

    public static string CouldNotConnectToACS => ResourceManager.GetString(nameof(CouldNotConnectToACS), Culture);

    public static string CouldNotConnectToACSRetry => ResourceManager.GetString(nameof(CouldNotConnectToACSRetry), Culture);

    public static string CheckedCamera => ResourceManager.GetString(nameof(CheckedCamera), Culture);

    public static string ClearedCamera => ResourceManager.GetString(nameof(ClearedCamera), Culture);

    public static string CheckedSelectAllCameras => ResourceManager.GetString(nameof(CheckedSelectAllCameras), Culture);

    public static string ClearedSelectAllCameras => ResourceManager.GetString(nameof(ClearedSelectAllCameras), Culture);

    public static string CouldNotConnectToDestination => ResourceManager.GetString(nameof(CouldNotConnectToDestination), Culture);
}
