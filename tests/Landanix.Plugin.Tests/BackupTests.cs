using System.Text.Json;
using AcsServer;
using Landanix.Plugin.Camera;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Configuration.Extensions;
using Landanix.Plugin.Transfer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Landanix.Plugin.Tests;

[Collection(nameof(StandIns))]
public class BackupTests
{
    [Fact]
    public async Task SelectedCamerasRecordingsAndBookmarksReachTheDestinationOnce()
    {
        await StandIns.StartedAsync();
        await using var refusing = await RefusingDestinationAsync();
        using var host = StandIns.ProgramHost();
        var services = host.Services;
        await using var database = await StandIns.DatabaseAsync(services);
        var configuration = services.GetRequiredService<Configuration.Configuration>();
        services.GetRequiredService<ICertificateService>().TryGetServerCertificate();
        configuration.DownloadIp = "127.0.0.1";
        configuration.CameraPrefix = await services.GetRequiredService<IConfigurationService>().GetServerNameAsync(CancellationToken.None);
        var cameras = services.GetRequiredService<ICameraService>();
        await cameras.UpdateExistingCamerasListAsync(CancellationToken.None);
        var entrance = (await cameras.GetCamerasAsync()).Single(c => c.Name == "Entrance");
        Assert.True(await cameras.ChangeCameraSelectionAsync(entrance.Id, true));
        var configs = services.GetRequiredService<IApplicationConfigService>();
        var backup = services.GetRequiredService<IBackupService>();

        Assert.True(await configs.TryVerifyAndAuthenticateConfigFileAsync(new ConfigFile
        {
            RemoteServerUri = refusing.Urls.Single() + "/", ApiKey = "destination-api-key", HttpsCertificate = File.ReadAllText(Path.Combine(StandIns.Root, "refusing.pem")),
        }));
        await backup.StartBackupAsync(CancellationToken.None);
        Assert.Equal(2, await database.RecordedMedia.CountAsync(r => r.RecordingUploaded == 0));

        Assert.True(await configs.TryVerifyAndAuthenticateConfigFileAsync(new ConfigFile
        {
            RemoteServerUri = StandIns.DestinationUri, ApiKey = "destination-api-key", HttpsCertificate = StandIns.DestinationCertificate,
        }));
        await backup.StartBackupAsync(CancellationToken.None);
        await backup.StartBackupAsync(CancellationToken.None);

        var destinationId = configuration.CreateUniqueCameraId("c01_entrance");
        var files = Read<Dictionary<string, ContainerData>>("containers.json").Values.Where(c => c.UserId == destinationId)
            .Select(c => Assert.Single(c.Files)).OrderBy(f => f["StartTime"]).ToList();
        var day = StandIns.RecordingDay;
        Assert.Equal([$"{day}T08:00:00.0000000Z", $"{day}T09:00:00.0000000Z"], files.Select(f => f["StartTime"]));
        Assert.Equal([$"{day}T08:00:28.9000000Z", $"{day}T09:00:10.9000000Z"], files.Select(f => f["StopTime"]));
        Assert.Equal(2, await database.RecordedMedia.CountAsync(r => r.RecordingUploaded == 1 && r.CameraId == "c01_entrance"));
        Assert.False(await database.RecordedMedia.AnyAsync(r => r.CameraId == "c02_parking"));
        Assert.Equal("b1", await database.Bookmarks.Where(b => b.BookmarkUploaded).Select(b => b.BookmarkId).SingleAsync());
        Assert.Equal("Delivery", Assert.Single(Read<List<Dictionary<string, string>>>("bookmarks.json"), b => b["CameraId"] == destinationId)["Name"]);
        var categories = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(StandIns.Root, "local", "eventcategories.json")))!;
        Assert.Equal("Incident", Assert.Single(categories)["Name"].ToString());
    }

    private static T Read<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(StandIns.Root, "destination", file)))!;


    private static async Task<WebApplication> RefusingDestinationAsync()
    {
        var data = Path.Combine(StandIns.Root, "refusing.json");
        File.WriteAllText(data, """{ "Destination": true, "ServerName": "Refusing", "ApiKey": "destination-api-key", "RefuseUploads": true }""");
        var app = AcsStandIn.Build(["--Data", data, "--Output", Path.Combine(StandIns.Root, "refusing"), "--Certificate", Path.Combine(StandIns.Root, "refusing.pem"),
            "--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return app;
    }
}
