/*
 * Hosted service that waits until the component is ready, subscribes to schedule changes and hands
 * the configured schedule to ScheduleManagerService, then idles until the host stops. A change to
 * the configured schedule replaces its copy in the configuration's schedule list and starts again.
 * Each start goes through StartScheduleAsync, which cancels the run before it. Each backup run
 * gets its own service scope.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Transfer;

namespace Landanix.Plugin.Scheduler;

/// <summary>
/// Once the component is ready, runs the backup on the configured schedule, or on none while backup
/// is off; a changed schedule or configuration starts it again.
/// </summary>
public class ScheduleWorker : BackgroundService
{
    private readonly ILogger<ScheduleWorker> logger;
    private readonly IComponentReadyService componentReadyService;
    private readonly IScheduleService scheduleService;
    private readonly ScheduleManagerService scheduleManagerService;
    private readonly IServiceProvider serviceProvider;
    private readonly Configuration.Configuration configuration;
    private CancellationToken stoppingToken;

    public ScheduleWorker(ILogger<ScheduleWorker> logger, IComponentReadyService componentReadyService, IScheduleService scheduleService,
        ScheduleManagerService scheduleManagerService, IServiceProvider serviceProvider, Configuration.Configuration configuration)
    {
        this.logger = logger;
        this.componentReadyService = componentReadyService;
        this.scheduleService = scheduleService;
        this.scheduleManagerService = scheduleManagerService;
        this.serviceProvider = serviceProvider;
        this.configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Kept so that Start, which the change handler also calls, passes the host's stopping
        // token.
        stoppingToken = ct;
        await componentReadyService.WaitUntilReadyAsync(ct);
        // Subscribed only after readiness, so a change raised earlier is not applied.
        scheduleService.TriggerScheduleHasChanged += OnScheduleChanged;
        try
        {
            Start();
            // On stop this delay throws OperationCanceledException, and the finally unsubscribes.
            await Task.Delay(Timeout.Infinite, ct);
        }
        finally
        {
            scheduleService.TriggerScheduleHasChanged -= OnScheduleChanged;
        }
    }

    private void OnScheduleChanged(object sender, Schedule schedule)
    {
        if (!string.Equals(schedule.ScheduleId.Id, configuration.Config.ScheduleId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var schedules = configuration.AllSchedules.Schedules;
        // Removes every copy with the same id, case ignored, before adding the new one, so Find in
        // Start returns the new schedule.
        schedules.RemoveAll(s => string.Equals(s.ScheduleId.Id, schedule.ScheduleId.Id, StringComparison.OrdinalIgnoreCase));
        schedules.Add(schedule);
        Start();
    }

    private void Start()
    {
        var config = configuration.Config;
        // With backup off, or with no schedule matching the configured id, this is null and the
        // Never schedule runs instead.
        var schedule = config.BackupEnabled
            ? configuration.AllSchedules.Schedules.Find(s => string.Equals(s.ScheduleId.Id, config.ScheduleId, StringComparison.OrdinalIgnoreCase))
            : null;
        logger.LogInformation($"Backup schedule: {schedule?.Name ?? StringConstants.NeverSchedule}");
        // The returned task is discarded, so the run's failures are not observed here.
        _ = scheduleManagerService.StartScheduleAsync(schedule ?? new Schedule { Name = StringConstants.NeverSchedule }, RunBackupAsync, stoppingToken);
    }

    private async Task RunBackupAsync(CancellationToken ct)
    {
        await using var scope = serviceProvider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IBackupService>().StartBackupAsync(ct);
    }
}
