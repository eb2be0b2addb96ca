/*
 * Tests the scheduling services. A run-now job goes through ManualJobWorker while long polling
 * reports the progress state. The schedule worker must follow the configured schedule and a reload
 * of it, and telemetry must be sent only when the destination allows it. Two tests build a small
 * container by hand around a fixed clock. The run-now test uses the program's own host and starts
 * only the hosted services it needs.
 */
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Events;
using Landanix.Plugin.Progress;
using Landanix.Plugin.Scheduler;
using Landanix.Plugin.Scheduler.Core;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;
using Landanix.Plugin.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landanix.Plugin.Tests;

public class SchedulerTests
{
    // Monday 2026-12-14 09:00, the start of the timed schedule's slot.
    private static readonly DateTime Now = new(2026, 12, 14, 9, 0, 0);

    /// <summary>
    /// Freezes the clock at Now, so run times can be compared exactly.
    /// </summary>
    private sealed class FixedDateTime : IDateTime
    {
        public DateTime GetCurrentDateTime() => Now;
    }

    /// <summary>
    /// Records whether the manager reports a backup in progress at the moment the backup starts,
    /// then waits until cancelled so that the run stays in progress.
    /// </summary>
    private sealed class BackupDouble(ScheduleManagerService manager, TaskCompletionSource<bool> ran) : IBackupService
    {
        public Task StartBackupAsync(CancellationToken ct)
        {
            ran.TrySetResult(manager.IsInProgress);
            return Task.Delay(Timeout.Infinite, ct);
        }
    }

    /// <summary>
    /// Registers the scheduler and its collaborators; ScheduleManagerService is built by a factory
    /// from the logger and the fixed clock. The optional callback adds or replaces registrations,
    /// such as the backup service, before the provider is built.
    /// </summary>
    private static ServiceProvider Services(Action<IServiceCollection> more = null)
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton(new Configuration.Configuration(new EmptyRegistry()))
            .AddSingleton<IHttpClientFactory, HttpDouble>()
            .AddSingleton<TelemetryData>()
            .AddSingleton<ITelemetryService, TelemetryService>()
            .AddSingleton<IScheduleService, ScheduleService>()
            .AddSingleton<IComponentReadyService, ComponentReadyService>()
            .AddSingleton<IDateTime, FixedDateTime>()
            .AddSingleton(s => new ScheduleManagerService(s.GetService<ILogger<ScheduleManagerService>>(), s.GetService<IDateTime>()))
            .AddHostedService<ScheduleWorker>();
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Starts each registered hosted service in turn; in this container that is the schedule
    /// worker.
    /// </summary>
    private static async Task StartAsync(ServiceProvider services)
    {
        foreach (var hosted in services.GetServices<IHostedService>())
        {
            await hosted.StartAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task RunNowJobRunsAndProgressReportsRunningThenNotRunning()
    {
        await StandIns.StartedAsync();
        using var host = StandIns.ProgramHost();
        var services = host.Services;
        // Only the manual job worker and the progress service are started; the program's other
        // hosted services stay stopped.
        foreach (var hosted in services.GetServices<IHostedService>().Where(s => s is ManualJobWorker or ProgressService))
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        var longPolling = services.GetRequiredService<ILongPollingService>();
        var seenWhileRunning = new TaskCompletionSource<string>();
        // The job reads the latest long-polling event while it runs, and that event must be the
        // running state.
        services.GetRequiredService<IManualJobService>().EnqueueRunNowJob(_ =>
        {
            seenWhileRunning.SetResult(longPolling.GetLatestEvent().Single().EventName);
            return Task.CompletedTask;
        });

        Assert.Equal(StringConstants.BackupIsRunningState, await seenWhileRunning.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // After the job returns, the latest event must switch to the not-running state.
        await StandIns.WaitUntil(() => longPolling.GetLatestEvent().Single().EventName == StringConstants.BackupIsNotRunningState);
    }

    [Fact]
    public async Task BackupFollowsTheConfiguredScheduleAndItsChanges()
    {
        var ran = new TaskCompletionSource<bool>();
        await using var services = Services(s => s.AddTransient<IBackupService>(p => new BackupDouble(p.GetRequiredService<ScheduleManagerService>(), ran)));
        var configuration = services.GetRequiredService<Configuration.Configuration>();
        var manager = services.GetRequiredService<ScheduleManagerService>();
        // Backup is enabled with schedule s1, which the next line defines as the always schedule.
        configuration.Config = new Config { BackupEnabled = true, ScheduleId = "s1" };
        configuration.AllSchedules.Schedules.Add(new Schedule { ScheduleId = new ScheduleId { Id = "s1" }, Name = StringConstants.AlwaysSchedule });
        await StartAsync(services);

        // Once the component is marked ready, the test waits for the worker to set a next run
        // time.
        services.GetRequiredService<IComponentReadyService>().SetReady();
        // With the always schedule, the next run is three minutes after the fixed clock, and no
        // backup is in progress yet.
        await StandIns.WaitUntil(() => manager.NextRunTime == Now.AddMinutes(3));
        Assert.False(manager.IsJobNeverSchedule);
        Assert.False(manager.IsInProgress);

        // Reloads with the office schedule, whose Monday slot runs from nine to five and whose id
        // differs from s1 in case. Now is exactly the slot start, so the backup is expected to
        // start at once and NextRunTime becomes Now.
        services.GetRequiredService<IScheduleService>().TriggerReloadOfSchedule(new Schedule
        {
            ScheduleId = new ScheduleId { Id = "S1" }, Name = StringConstants.OfficeSchedule,
            TimeSlots = [new TimeSlot { Weekday = DayOfWeek.Monday, StartTime = new TimeOnly(9, 0), EndTime = new TimeOnly(17, 0) }],
        });
        // The backup double saw IsInProgress as true when it started.
        Assert.True(await ran.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(Now, manager.NextRunTime);
    }

    [Fact]
    public async Task TelemetryIsSentOnlyWhenAllowed()
    {
        await using var services = Services();
        var http = (HttpDouble)services.GetRequiredService<IHttpClientFactory>();
        var telemetry = services.GetRequiredService<ITelemetryService>();
        var data = services.GetRequiredService<TelemetryData>();
        // Seeds the counter that a successful send resets.
        data.TotalNumberOfRecordingsSent = 4;

        // The destination forbids sharing, so nothing is posted.
        http.Answer = _ => new { MayShareAnonymousData = false };
        await telemetry.UpdateTelemetryConfigAsync(CancellationToken.None);
        await telemetry.SendTelemetryEventsAndExceptionsAsync(CancellationToken.None);
        Assert.Empty(http.Posts);

        // With sharing allowed, exactly one post goes to the telemetry URL and the recording
        // counter drops to zero.
        http.Answer = _ => new { MayShareAnonymousData = true };
        await telemetry.UpdateTelemetryConfigAsync(CancellationToken.None);
        await telemetry.SendTelemetryEventsAndExceptionsAsync(CancellationToken.None);
        Assert.Equal(StringConstants.SendTelemetryUrl, Assert.Single(http.Posts).Path);
        Assert.Equal(0, data.TotalNumberOfRecordingsSent);
    }
}
