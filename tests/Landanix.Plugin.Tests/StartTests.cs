using System.Reflection;
using System.Text;
using System.Text.Json;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections.Extensions;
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
        var (local, _) = await StandIns.StartedAsync();
        // Started as Program.Main starts it, and stopped at the end as the service manager stops it.
        var host = StandIns.ProgramHost();
        // The method is non-public and static, so it is found with those binding flags and invoked
        // with a null target; the cast to Task lets the test await it.
        await (Task)typeof(Program).GetMethod("CreateDbIfNotExistsAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [host])!;
        await host.StartAsync();

        // WaitAsync caps the wait at 60 seconds, so a service that never becomes ready fails with
        // a TimeoutException instead of hanging the run.
        await host.Services.GetRequiredService<IComponentReadyService>().WaitUntilReadyAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));
        var pages = JsonSerializer.Deserialize<List<WebPageData>>(File.ReadAllText(Path.Combine(StandIns.Root, "local", "webpages.json")))!;
        // Assert.Single fails unless exactly one page was written, and that page's key must be the
        // replicator page id in string form.
        Assert.Equal(StringConstants.RecordingReplicatorPageId.ToString(), Assert.Single(pages).Key);
        var cameras = await host.Services.GetRequiredService<ICamerasRepository>().GetCamerasAsync();
        Assert.Equal(["c01_entrance", "c02_parking"], cameras.Select(c => c.CameraId));

        // An ACS event reaches the service's long poll and is applied.
        var configuration = host.Services.GetRequiredService<Configuration.Configuration>();
        Assert.False(configuration.MaySendTelemetryData);
        using var acs = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
        // The Basic credential is the string ":local-api-key" passed through ToBase64, which is an
        // empty user name with the key as the password.
        acs.DefaultRequestHeaders.Authorization = new("Basic", ":local-api-key".ToBase64());
        (await acs.PostAsync(local.Urls.Single() + "/StandIn/Events", new StringContent(
            """[{"EventName":"TelemetrySettingsChanged","EventData":{"IsEnabled":true}}]""", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        // Polls the flag until it turns true, failing once the limit of 30 is reached.
        await StandIns.WaitUntil(() => configuration.MaySendTelemetryData, 30);

        // A stop during long polling ends the service as cancelled, not the process.
        await host.StopAsync();
        // A cancelled ExecuteTask, rather than a faulted or completed one, shows that the stop
        // ended the long poll through cancellation.
        Assert.True(host.Services.GetServices<IHostedService>().OfType<SrPlugin>().Single().ExecuteTask!.IsCanceled);
    }
}
