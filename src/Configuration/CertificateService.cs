/*
 * Supplies the TLS callbacks and certificate loading for both servers. The local server's
 * certificate file is loaded into Configuration.ServerCertificate, and the local callback compares
 * what the server presents against it. Its subject alternative name IP addresses are also read for
 * probing. ValidateCertificate accepts nothing until TryGetServerCertificate has succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Landanix.Plugin.Common;

namespace Landanix.Plugin.Configuration;

/// <summary>
/// Trusts the local ACS server by its own certificate (from ExternalApiPublicCertificatePath), and
/// the destination by the certificate of the configuration, if it has one.
/// </summary>
public class CertificateService : GenericServiceBase<CertificateService>, ICertificateService
{
    private readonly Configuration configuration;

    public CertificateService(ILogger<CertificateService> logger, Configuration configuration) : base(logger)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Chain and policy errors are ignored here, and only an exact match with the loaded
    /// certificate passes.
    /// </summary>
    public bool ValidateCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors) =>
        Same(certificate, configuration.ServerCertificate);

    public bool ValidateDestinationServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
    {
        // When no certificate is configured, normal chain and host name validation decides.
        if (string.IsNullOrEmpty(configuration.Config.HttpsCertificate))
        {
            return errors == SslPolicyErrors.None;
        }

        // The certificate is parsed again on each handshake and disposed after the comparison.
        using var destination = LoadDestinationCertificate();
        return Same(certificate, destination);
    }

    public bool TryGetServerCertificate()
    {
        try
        {
            configuration.ServerCertificate = X509CertificateLoader.LoadCertificateFromFile(configuration.ExternalApiPublicCertificatePath);
            return true;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not read the server certificate: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This checks only that the configured text parses as a certificate.
    /// </summary>
    public bool TryGetDestinationCertificate()
    {
        using var destination = LoadDestinationCertificate();
        return destination != null;
    }

    /// <summary>
    /// A null certificate, or one with no IP entries, yields an empty list, and DNS names are
    /// skipped.
    /// </summary>
    public List<string> GetIpAddressesFromCertificate(X509Certificate2 certificate) =>
        certificate?.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(extension => extension.EnumerateIPAddresses())
            .Select(address => address.ToString())
            .ToList() ?? new List<string>();

    /// <summary>
    /// Comparing the full encoded bytes means a reissued certificate with the same subject still
    /// fails.
    /// </summary>
    private static bool Same(X509Certificate2 presented, X509Certificate2 trusted) =>
        presented != null && trusted != null && presented.RawDataMemory.Span.SequenceEqual(trusted.RawDataMemory.Span);

    /// <summary>
    /// The configuration holds the certificate as base64 DER or as PEM; null when it is neither.
    /// </summary>
    private X509Certificate2 LoadDestinationCertificate()
    {
        var text = configuration.Config.HttpsCertificate;
        try
        {
            // PEM is recognised by its BEGIN marker and any other text is read as base64 DER, so
            // invalid base64 lands in the catch.
            return text.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(text)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(text));
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not read the destination certificate: {e.Message}");
            return null;
        }
    }
}
