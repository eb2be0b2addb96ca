using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Landanix.Plugin.Tests;

[Collection(nameof(StandIns))]
public class StartTests
{
    [Fact]
    public async Task TheServiceStartsAgainstTheStandIns()
    {
        await StandIns.StartedAsync();
        var component = Directory.CreateDirectory(Path.Combine(StandIns.AcsKey, StringConstants.RegistryComponentName, StringConstants.ComponentId)).FullName;
        var pfx = Path.Combine(StandIns.Root, "plugin.pfx");
        using (var key = RSA.Create(2048))
        {
            using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, string.Empty));
        }

        File.WriteAllText(Path.Combine(component, "CertificatePath"), pfx);

        // Started as Program.Main starts it; never stopped, since a stopping SrPlugin ends the process.
        var host = StandIns.ProgramHost();
        await (Task)typeof(Program).GetMethod("CreateDbIfNotExistsAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [host])!;
        await host.StartAsync();

        await host.Services.GetRequiredService<IComponentReadyService>().WaitUntilReadyAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));
        var pages = JsonSerializer.Deserialize<List<WebPageData>>(File.ReadAllText(Path.Combine(StandIns.Root, "local", "webpages.json")))!;
        Assert.Equal(StringConstants.RecordingReplicatorPageId.ToString(), Assert.Single(pages).Key);
        var cameras = await host.Services.GetRequiredService<ICamerasRepository>().GetCamerasAsync();
        Assert.Equal(["c01_entrance", "c02_parking"], cameras.Select(c => c.CameraId));
    }
}
