namespace Landanix.Plugin.Common.JsonObjects;

/// <summary>
/// The plug-in's stored configuration: the destination server and how and when to back up.
/// AuthHeaderValue is the destination's API key, stored encrypted.
/// </summary>
public class Config
{
    public long Id { get; set; }
    public string AuthHeaderValue { get; set; }
    public bool BackupEnabled { get; set; }
    public string DestinationServerName { get; set; }
    public string HttpsCertificate { get; set; }
    public string ScheduleId { get; set; }
    public string RemoteServerUri { get; set; }
    public bool InCarComponentInstalled { get; set; }
}

/// <summary>
/// A configuration file as the user hands it in: the destination's address, name, API key and,
/// optionally, its HTTPS certificate (base64).
/// </summary>
public class ConfigFile
{
    public string RemoteServerUri { get; set; }
    public string DestinationServerName { get; set; }
    public string ApiKey { get; set; }
    public string HttpsCertificate { get; set; }
}
