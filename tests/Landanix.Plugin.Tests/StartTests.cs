using System.Reflection;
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
