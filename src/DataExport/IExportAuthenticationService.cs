/*
 * Declares two authentication calls: a plain one, and one with an explicit remote server URI and
 * authentication header.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.DataExport;

public interface IExportAuthenticationService
{
    Task<bool> AuthenticateAsync(CancellationToken ct);

    Task<bool> AuthenticateAsync(string remoteServerUri, string authenticationHeader, CancellationToken ct);
}
