/*
 * Tests the database layer on a new TestDatabase per test: the two migration fix-ups for container
 * ids and trigger times, and the cases where RecordedMediaRepository and ConfigRepository refuse a
 * change.
 */
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Migrations;
using Landanix.Plugin.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Landanix.Plugin.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Every clip starts with an empty ContainerId and a minimum TriggerTime, so the fix-ups have
    /// something to change; only the upload flag and the name vary.
    /// </summary>
    private static RecordedMediaEntity Clip(int uploaded, string name = "a") => new()
    {
        CameraId = "cam1", Name = name, StartTime = new DateTime(2026, 1, 1, 10, 0, 0), EndTime = new DateTime(2026, 1, 1, 10, 5, 0),
        RecordingTrigger = "Motion", RecordingUploaded = uploaded, ContainerId = Guid.Empty, TriggerTime = DateTime.MinValue,
    };

    [Fact]
    public async Task MigratedDatabaseGetsContainerIdsAndTriggerTimesOfPendingRecordingsOnly()
    {
        var database = await TestDatabase.CreateAsync();
        await using (var context = database.CreateDbContext())
        {
            context.RecordedMedia.AddRange(Clip(0), Clip(1));
            await context.SaveChangesAsync();
            // Both fix-ups run on the same context after the rows are saved.
            await context.UpdateContainerIdWithCorrectValuesAsync();
            await context.UpdateTriggerTimeWithCorrectValuesAsync();
        }

        await using var check = database.CreateDbContext();
        var pending = await check.RecordedMedia.SingleAsync(r => r.RecordingUploaded == 0);
        var uploaded = await check.RecordedMedia.SingleAsync(r => r.RecordingUploaded == 1);
        Assert.NotEqual(Guid.Empty, pending.ContainerId);
        // The pending clip gets a new container id and its StartTime as TriggerTime; the uploaded
        // clip keeps both of its starting values.
        Assert.Equal(pending.StartTime, pending.TriggerTime);
        Assert.Equal(Guid.Empty, uploaded.ContainerId);
        Assert.Equal(DateTime.MinValue, uploaded.TriggerTime);
    }

    [Fact]
    public async Task RecordedMediaRepositoryRefusesDuplicateClipAndMissingIds()
    {
        var repository = new RecordedMediaRepository(await TestDatabase.CreateAsync());

        Assert.True(await repository.AddRecordedMediaAsync(Clip(0)));
        // A clip with the same camera and times is refused, even though its name and upload flag
        // differ.
        Assert.False(await repository.AddRecordedMediaAsync(Clip(1, "other name")));
        // Updating or removing an id that has no row returns false instead of throwing.
        Assert.False(await repository.UpdateRecordedMediaAsync(new RecordedMediaEntity { Id = 999 }));
        Assert.False(await repository.RemoveRecordedMediaAsync(999));
        Assert.Single(await repository.GetRecordedMediaAsync());
    }

    [Fact]
    public async Task ConfigRepositoryUpdatesTheStoredRowOnly()
    {
        var repository = new ConfigRepository(await TestDatabase.CreateAsync());
        // Adding the row assigns config.Id, which the update and lookup below rely on.
        var config = new Config { ScheduleId = string.Empty };
        Assert.True(await repository.AddConfigAsync(config));

        var changed = new Config
        {
            Id = config.Id, AuthHeaderValue = "key", BackupEnabled = true, DestinationServerName = "dest", HttpsCertificate = "cert",
            ScheduleId = "s1", RemoteServerUri = "https://127.0.0.1:1/", InCarComponentInstalled = true,
        };
        Assert.True(await repository.UpdateConfigAsync(changed));
        // Assert.Equivalent compares field by field, so every changed field must have been
        // written.
        Assert.Equivalent(changed, await repository.GetConfigEntityFromIdAsync(config.Id));
        // An id one past the only stored row matches nothing, and the update is refused.
        Assert.False(await repository.UpdateConfigAsync(new Config { Id = config.Id + 1 }));
    }
}
