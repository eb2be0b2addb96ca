/*
 * Exercises the program's configuration path end to end: the configuration sheet command of
 * Program.Main, storing a destination configuration through IApplicationConfigService, signing in
 * to a destination, certificate trust in CertificateService, and replacing a lost long-polling
 * session. Most tests build the program's own host through StandIns and talk to the servers that
 * StandIns starts once per run. Several tests call DatabaseAsync, which deletes and re-migrates
 * the one database at its configured path. They also share the temp root folder and environment
 * variables, so they cannot overlap.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landanix.Plugin.Tests;

/// <summary>
/// Joining the StandIns collection, whose definition disables parallelization, keeps these tests
/// from running alongside RecordedMediaTests, which resets the same database.
/// </summary>
[Collection(nameof(StandIns))]
public class ConfigurationTests
{
    [Fact]
    public async Task ConfigurationSheetListsTheStoredCamerasOrExitsOneWithoutItsFile()
    {
        // Starting the servers also writes their port, key, certificate and address values into
        // the registry folder that the program reads.
        await StandIns.StartedAsync();
        // The two cameras are committed and the context closed before the command runs in its own
        // host.
        using (var host = StandIns.ProgramHost())
        await using (var context = await StandIns.DatabaseAsync(host.Services))
        {
            context.Cameras.AddRange(new CameraEntity { CameraId = "c01_entrance", Name = "Entrance" }, new CameraEntity { CameraId = "c02_parking", Name = "Parking" });
            await context.SaveChangesAsync();
        }

        var sheet = Path.Combine(StandIns.Root, "sheet.html");
        // With the sheet path variable unset, the command has nowhere to write, and Main returns
        // exit code 1.
        Environment.SetEnvironmentVariable(StringConstants.ConfigSheetFilePathEnvironmentVariable, null);
        Assert.Equal(1, await Program.Main([StringConstants.GenerateConfigurationSheetContent]));

        Environment.SetEnvironmentVariable(StringConstants.ConfigSheetFilePathEnvironmentVariable, sheet);
        // The command name is passed in lower case here and must still be recognised.
        Assert.Equal(0, await Program.Main(["generateconfigurationsheetcontent"]));
        var html = File.ReadAllText(sheet);
        // Each row shows the camera name and only the part of CameraId before the underscore, so
        // c01_entrance appears as c01.
        Assert.Contains("<td>Entrance</td>     <td>c01</td>", html);
        Assert.Contains("<td>Parking</td>     <td>c02</td>", html);
        Assert.Contains(StringConstants.DatabaseDataFilePath, html);
    }

    [Fact]
    public async Task AVerifiedConfigurationFileIsStoredWithItsKeyEncryptedAndARefusedOneIsNot()
    {
        await StandIns.StartedAsync();
        using var host = StandIns.ProgramHost();
        // The context is needed only to delete and re-migrate the database, so it is disposed at
        // once.
        await (await StandIns.DatabaseAsync(host.Services)).DisposeAsync();
        var service = host.Services.GetRequiredService<IApplicationConfigService>();
        var set = 0;
        // Counts how many times ValidConfigurationSetEvent is raised; only the accepted file
        // should raise it, so the count ends at 1.
        service.ValidConfigurationSetEvent += (_, _) => set++;
        var file = new ConfigFile { RemoteServerUri = StandIns.DestinationUri, DestinationServerName = "Destination server", HttpsCertificate = StandIns.DestinationCertificate };

        // A wrong API key is refused, and no configuration is stored as a result.
        Assert.False(await service.TryVerifyAndAuthenticateConfigFileAsync(new ConfigFile { RemoteServerUri = file.RemoteServerUri, HttpsCertificate = file.HttpsCertificate, ApiKey = "wrong" }));
        Assert.Null(await service.GetFirstConfigAsync());

        file.ApiKey = "destination-api-key";
        Assert.True(await service.TryVerifyAndAuthenticateConfigFileAsync(file));
        var stored = await service.GetFirstConfigAsync();
        // The stored AuthHeaderValue is not the plain key, but StringEncryption decrypts it back
        // to that key.
        Assert.NotEqual(file.ApiKey, stored.AuthHeaderValue);
        Assert.True(StringEncryption.TryDecrypt(stored.AuthHeaderValue, out var key));
        Assert.Equal(file.ApiKey, key);
        Assert.Equal(1, set);
    }

    [Fact]
    public async Task SigningInToADestinationWhereNothingListensFails()
    {
        using var host = StandIns.ProgramHost();

        // FreePort gives a port that nothing listens on, so the sign-in gets no connection and
        // returns false rather than throwing.
        Assert.False(await host.Services.GetRequiredService<IExportAuthenticationService>()
            .AuthenticateAsync($"https://127.0.0.1:{StandIns.FreePort()}/", "destination-api-key", CancellationToken.None));
    }

    [Fact]
    public void OnlyTheLocalServersOwnCertificateIsTrustedAndItsAddressesAreRead()
    {
        using var server = Certificate(IPAddress.Loopback, IPAddress.Parse("10.1.2.3"));
        using var other = Certificate(IPAddress.Loopback);
        // Only ServerCertificate is set; EmptyRegistry supplies no registry values.
        var configuration = new Configuration.Configuration(new EmptyRegistry()) { ServerCertificate = server };
        var service = new CertificateService(NullLogger<CertificateService>.Instance, configuration);

        // The server's own certificate passes even with chain errors, which a self-signed
        // certificate has. A different certificate fails even when there are no policy errors.
        Assert.True(service.ValidateCertificate(null, server, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(service.ValidateCertificate(null, other, null, SslPolicyErrors.None));
        // The addresses come back as strings, in the order of the subject alternative names.
        Assert.Equal(["127.0.0.1", "10.1.2.3"], service.GetIpAddressesFromCertificate(server));
    }

    [Fact]
    public async Task ALostLongPollingSessionIsReplacedByANewOne()
    {
        await StandIns.StartedAsync();
        using var host = StandIns.ProgramHost();
        var configuration = host.Services.GetRequiredService<Configuration.Configuration>();
        // DownloadIp and the certificate loaded next prepare the connection to the local server;
        // the session id starts as "lost".
        configuration.DownloadIp = "127.0.0.1";
        configuration.SessionId = "lost";
        host.Services.GetRequiredService<ICertificateService>().TryGetServerCertificate();
        using var stop = new CancellationTokenSource();

        var polling = host.Services.GetRequiredService<ILongPollingService>().StartInBackgroundAsync(stop.Token);
        await StandIns.WaitUntil(() => configuration.SessionId != "lost");

        // Cancelling ends the background loop, and awaiting its task rethrows an
        // OperationCanceledException.
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => polling);
        // The new session id must appear in the sessions file that the local server writes under
        // its output folder.
        Assert.Contains(configuration.SessionId, File.ReadAllText(Path.Combine(StandIns.Root, "local", "sessions.json")));
    }

    /// <summary>
    /// Builds a self-signed ECDSA certificate valid from one day ago to one day ahead, with one IP
    /// subject alternative name per address given.
    /// </summary>
    private static X509Certificate2 Certificate(params IPAddress[] addresses)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var address in addresses) names.AddIpAddress(address);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}

/// <summary>
/// The collection definition that ConfigurationTests and RecordedMediaTests join;
/// DisableParallelization keeps its tests from running alongside any other test.
/// </summary>
[CollectionDefinition(nameof(StandIns), DisableParallelization = true)]
public class StandInsCollection;
