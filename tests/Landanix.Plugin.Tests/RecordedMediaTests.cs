/*
 * Tests the recordings part of a backup against the local server that StandIns starts. Quality
 * levels must be set only for the given camera's own recordings, and an ongoing event must be
 * stored only when the in-car component is installed. Each test starts from a newly migrated
 * database.
 */
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Models;
using Landanix.Plugin.Transfer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Landanix.Plugin.Tests;

/// <summary>
/// The recordings pass of a backup against the local stand-in, through the program's registrations.
/// </summary>
[Collection(nameof(StandIns))]
public class RecordedMediaTests
{
    /// <summary>
    /// Joins the recording day with a clock time, giving a time on the day of the server's data.
    /// </summary>
    private static DateTime At(string time) => DateTime.Parse($"{StandIns.RecordingDay}T{time}");

    /// <summary>
    /// Loads the program's certificate and points DownloadIp at loopback before any service talks
    /// to the local server.
    /// </summary>
    private static async Task<(IHost, DatabaseContext)> LocalServerAsync()
    {
        await StandIns.StartedAsync();
        var host = StandIns.ProgramHost();
        var database = await StandIns.DatabaseAsync(host.Services);
        host.Services.GetRequiredService<ICertificateService>().TryGetServerCertificate();
        host.Services.GetRequiredService<Configuration.Configuration>().DownloadIp = "127.0.0.1";
        return (host, database);
    }

    [Fact]
    public async Task QualityLevelsAreLookedUpForTheCamerasOwnRecordingsPastOnesTheServerNoLongerHas()
    {
        var (host, database) = await LocalServerAsync();
        // Each pending row uses its camera id as its name and its StartTime as its TriggerTime.
        RecordedMediaEntity Pending(string cameraId, string start, string end, string trigger) => new()
        {
            CameraId = cameraId, Name = cameraId, StartTime = At(start), EndTime = At(end), TriggerTime = At(start), RecordingTrigger = trigger,
        };
        // The first is gone from the server, the second is r1, the third has the times of the
        // entrance's r2 but belongs to the parking camera.
        database.RecordedMedia.AddRange(Pending("c01_entrance", "07:00:00", "07:00:10", "Motion"),
            Pending("c01_entrance", "08:00:00", "08:00:30", "Motion"), Pending("c02_parking", "09:00:00", "09:00:12", "Input"));
        await database.SaveChangesAsync();

        // Only the entrance camera is passed, so the parking row must stay untouched even though
        // its times match one of the entrance's recordings.
        await host.Services.GetRequiredService<IRecordedMediaService>().UpdateQualityLevelOfRecordingsAsync(
            new CameraEntity { CameraId = "c01_entrance", Name = "Entrance" }, CancellationToken.None);

        // Ordered by start time: the 07:00 clip is no longer on the server and keeps 0, the 08:00
        // clip gets 1, and the 09:00 parking clip keeps 0.
        Assert.Equal([0, 1, 0], await database.RecordedMedia.AsNoTracking().OrderBy(r => r.StartTime).Select(r => r.QualityLevel).ToListAsync());
    }

    [Fact]
    public async Task AnOngoingEventIsStoredOnlyWithTheInCarComponent()
    {
        var (host, database) = await LocalServerAsync();
        var recordings = host.Services.GetRequiredService<IRecordedMediaService>();
        var config = host.Services.GetRequiredService<Configuration.Configuration>().Config;
        // A PreviousBackupTime of midnight makes the search cover the whole recording day.
        var parking = new CameraEntity { CameraId = "c02_parking", Name = "Parking", PreviousBackupTime = At("00:00:00") };
        // One stop time is reused for both runs, so the stored end time can be compared exactly.
        var stopTime = DateTime.UtcNow;

        config.InCarComponentInstalled = false;
        await recordings.GetRecordedMediaAndPopulateDatabaseAsync(parking, stopTime, CancellationToken.None);
        // Without the in-car component, a single recording is stored, and it is marked completed.
        Assert.True(Assert.Single(await database.RecordedMedia.AsNoTracking().ToListAsync()).RecordingCompleted);

        config.InCarComponentInstalled = true;
        await recordings.GetRecordedMediaAndPopulateDatabaseAsync(parking, stopTime, CancellationToken.None);
        // With the component, a further row appears for the event still in progress: it starts at
        // 11:00, ends at the stop time passed in, and is not completed.
        var ongoing = await database.RecordedMedia.AsNoTracking().SingleAsync(r => !r.RecordingCompleted);
        Assert.Equal((At("11:00:00"), stopTime), (ongoing.StartTime, ongoing.EndTime));
    }
}
