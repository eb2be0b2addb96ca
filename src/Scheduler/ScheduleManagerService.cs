/*
 * Picks a job class from the schedule, forwards the job's start, completion and next-run events to
 * this service's properties and events, and runs the job on the thread pool. Every call cancels
 * the previous job through its linked token source and queues the new job behind the previous
 * task, so two job bodies never run at the same time. Only the swap of token source and task is
 * under the lock; the job itself runs outside it.
 */
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Scheduler.Core;
using Landanix.Plugin.Scheduler.Util;

namespace Landanix.Plugin.Scheduler;

/// <summary>
/// Runs a job on one schedule at a time: Always, Never, or the timed and custom schedules. Starting
/// another schedule cancels the one before.
/// </summary>
public sealed class ScheduleManagerService
{
    private readonly ILogger<ScheduleManagerService> logger;
    private readonly IDateTime dateTime;
    private readonly object gate = new();
    private CancellationTokenSource jobCancellation;
    private Task runningJob = Task.CompletedTask;

    public ScheduleManagerService(ILogger<ScheduleManagerService> logger, IDateTime dateTime)
    {
        this.logger = logger;
        this.dateTime = dateTime;
    }

    public event EventHandler TriggerJobStarted;
    public event EventHandler TriggerJobDone;
    public event EventHandler TriggerJobNextRunTimeUpdated;

    public bool IsJobNeverSchedule { get; private set; } = true;

    public DateTime NextRunTime { get; private set; }

    public bool IsInProgress { get; private set; }

    /// <summary>
    /// Runs executeJobProvider on the schedule until ct is cancelled or another schedule starts.
    /// </summary>
    public Task StartScheduleAsync(Schedule schedule, Func<CancellationToken, Task> executeJobProvider, CancellationToken ct)
    {
        // An Always name is checked first. A scheduled name or a custom type gives ScheduledJob.
        // Anything else, including an unknown name, runs as NeverScheduleJob.
        JobBase job = ScheduleTyperHelper.IsAlwaysSchedule(schedule.Name) ? new AlwaysScheduleJob(dateTime, logger)
            : ScheduleTyperHelper.IsScheduledType(schedule.Name) || ScheduleTyperHelper.IsCustomScheduleType(schedule.Type) ? new ScheduledJob(dateTime, logger)
            : new NeverScheduleJob(dateTime, logger);
        job.CurrentSchedule = schedule;
        job.ExecuteJobProvider = executeJobProvider;
        job.JobIsStarted += (_, _) => { IsInProgress = true; TriggerJobStarted?.Invoke(this, EventArgs.Empty); };
        job.JobIsCompleted += (_, _) => { IsInProgress = false; TriggerJobDone?.Invoke(this, EventArgs.Empty); };
        job.JobRuntimeIsUpdated += (_, nextRunTime) => { NextRunTime = nextRunTime; TriggerJobNextRunTimeUpdated?.Invoke(this, EventArgs.Empty); };

        Task previous;
        lock (gate)
        {
            jobCancellation?.Cancel();
            jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            previous = runningJob;
            var token = jobCancellation.Token;
            // Runs with CancellationToken.None so the task always starts and awaits the previous
            // job, even when ct is already cancelled; the job then sees the cancellation through
            // token.
            runningJob = Task.Run(async () =>
            {
                await previous;
                // Reset before each run, whatever the previous job left it at.
                IsInProgress = false;
                IsJobNeverSchedule = job is NeverScheduleJob;
                logger?.LogInformation($"Running schedule {schedule.Name} with {job.GetType().Name}");
                await job.ExecuteJobAsync(token);
            }, CancellationToken.None);
            return runningJob;
        }
    }
}
