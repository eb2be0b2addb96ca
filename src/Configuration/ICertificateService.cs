using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Landanix.Plugin.Configuration;

public interface ICertificateService
{
    /// <summary>
    /// Accepts only the local ACS server's own certificate.
    /// </summary>
    bool ValidateCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors);
    /// <summary>
    /// Accepts the destination certificate from the configuration, else what normal validation
    /// accepts.
    /// </summary>
    bool ValidateDestinationServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors);
    bool TryGetServerCertificate();
    bool TryGetDestinationCertificate();
    /// <summary>
    /// The IP addresses in the certificate's subject alternative names.
    /// </summary>
    List<string> GetIpAddressesFromCertificate(X509Certificate2 certificate);
}
