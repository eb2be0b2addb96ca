using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Scheduler.Core;

namespace Landanix.Plugin.Scheduler;

/// <summary>
/// Runs the queued run-now jobs one after another.
/// </summary>
public class ManualJobManagerService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly IManualJobService manualJobService;
    private readonly ILogger<ManualJobManagerService> logger;

    public ManualJobManagerService(IManualJobService manualJobService, ILogger<ManualJobManagerService> logger)
    {
        this.manualJobService = manualJobService;
        this.logger = logger;
    }

    public event EventHandler ManualJobIsStarted;
    public event EventHandler ManualJobIsDone;

    /// <summary>
    /// Takes and runs jobs until ct is cancelled; a failed job is logged and the next one runs.
    /// </summary>
    public async Task ProcessRunNowJobsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                foreach (var job in manualJobService.GetAllJobs())
                {
                    ManualJobIsStarted?.Invoke(this, EventArgs.Empty);
                    try
                    {
                        await job(ct);
                    }
                    catch (Exception e) when (e.IsNotFatal() && e is not OperationCanceledException)
                    {
                        logger.LogError(e, "Run-now job failed");
                    }
                    finally
                    {
                        ManualJobIsDone?.Invoke(this, EventArgs.Empty);
                    }
                }

                await Task.Delay(PollInterval, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            logger.LogInformation("Run-now jobs stopped");
        }
    }
}
