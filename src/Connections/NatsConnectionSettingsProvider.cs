using Axis.Acs.ServiceApi.NatsCommunication.Connection;
using Landanix.Plugin.Configuration;

namespace Landanix.Plugin.Connections;

/// <summary>
/// The ACS server's NATS broker, at the address its installation wrote to the registry.
/// </summary>
public class NatsConnectionSettingsProvider(IRegistryService registryService) : INatsConnectionSettingsProvider
{
    public string Url => registryService.GetAcsServerValue(RegistryService.NatsAddressName);
}
