namespace Landanix.Plugin.Scheduler.Core;

/// <summary>
/// The queue of run-now jobs.
/// </summary>
public interface IManualJobService
{
    void EnqueueRunNowJob(Func<CancellationToken, Task> executeJobProvider);

    IEnumerable<Func<CancellationToken, Task>> GetAllJobs();

    bool IsJobQueueEmpty();
}
