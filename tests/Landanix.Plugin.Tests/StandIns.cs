using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using AcsServer;
using Landanix.Plugin.Common;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Landanix.Plugin.Tests;

/// <summary>
/// The test run's machine: a registry folder and a data folder of its own, and the two ACS stand-ins
/// (stubs/AcsServer with its data files) started once, in this process.
/// </summary>
internal static class StandIns
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"landanix-tests-{Environment.ProcessId}");
    private static readonly Lazy<Task<(WebApplication Local, WebApplication Destination)>> Started = new(StartAsync);

    /// <summary>
    /// The day of the local stand-in's recordings and bookmarks in the tests: yesterday, so that none
    /// is ever old enough for the backup to remove it.
    /// </summary>
    public static readonly string RecordingDay = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");

    public static string AcsKey => Path.Combine(Root, "registry", "HKEY_LOCAL_MACHINE", RegistryService.AcsServerRegistryKey.Replace('\\', '/'));

    [ModuleInitializer]
    internal static void PrepareMachine()
    {
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", Path.Combine(Root, "registry"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, StringConstants.ComponentDataPathFile), Path.Combine(Root, "data"));

        // The program's own HTTPS certificate: a PFX with an empty password.
        var component = Directory.CreateDirectory(Path.Combine(AcsKey, StringConstants.RegistryComponentName, StringConstants.ComponentId)).FullName;
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllBytes(Path.Combine(Root, "plugin.pfx"), certificate.Export(X509ContentType.Pfx, string.Empty));
        File.WriteAllText(Path.Combine(component, "CertificatePath"), Path.Combine(Root, "plugin.pfx"));
    }

    public static Task<(WebApplication Local, WebApplication Destination)> StartedAsync() => Started.Value;

    public static string DestinationUri => Started.Value.Result.Destination.Urls.Single() + "/";

    public static string DestinationCertificate => File.ReadAllText(Path.Combine(Root, "destination.pem"));

    private static async Task<(WebApplication, WebApplication)> StartAsync()
    {
        var nats = await StartNatsAsync();
        var local = await StartAsync("local", "--Nats", nats);
        var destination = await StartAsync("destination");
        File.WriteAllText(Path.Combine(AcsKey, RegistryService.ExternalApiKeyName), "local-api-key");
        File.WriteAllText(Path.Combine(AcsKey, RegistryService.ExternalApiPortName), new Uri(local.Urls.Single()).Port.ToString());
        File.WriteAllText(Path.Combine(AcsKey, RegistryService.ExternalApiPublicCertificatePathName), Path.Combine(Root, "local.pem"));
        File.WriteAllText(Path.Combine(AcsKey, RegistryService.NatsAddressName), nats);
        return (local, destination);
    }

    /// <summary>
    /// Debian's nats-server on a free loopback port, ended with the test run.
    /// </summary>
    private static async Task<string> StartNatsAsync()
    {
        var port = FreePort();
        var nats = Process.Start(new ProcessStartInfo("nats-server", $"-a 127.0.0.1 -p {port}") { RedirectStandardError = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => nats.Kill();
        for (var tries = 0; tries < 50; tries++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }

        return $"nats://127.0.0.1:{port}";
    }

    /// <summary>
    /// A loopback port that nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits up to the given seconds for the condition, then asserts it.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    private static async Task<WebApplication> StartAsync(string role, params string[] more)
    {
        var data = Path.Combine(Root, role + ".json");
        File.WriteAllText(data, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "StandIn", role + ".json")).Replace("2026-12-01", RecordingDay));
        var app = AcsStandIn.Build(["--Data", data, "--Output", Path.Combine(Root, role),
            "--Certificate", Path.Combine(Root, role + ".pem"), "--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. more]);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The program's own service registrations (Program.CreateHostBuilder), built, not started.
    /// </summary>
    public static IHost ProgramHost() =>
        ((IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Array.Empty<string>()])!).Build();

    /// <summary>
    /// The service's database at its own path, new, migrated as the program migrates it.
    /// </summary>
    public static async Task<DatabaseContext> DatabaseAsync(IServiceProvider services)
    {
        var context = await services.GetRequiredService<IDbContextFactory<DatabaseContext>>().CreateDbContextAsync();
        await context.Database.EnsureDeletedAsync();
        await context.Database.MigrateAsync();
        return context;
    }
}
