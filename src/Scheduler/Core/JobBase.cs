/*
 * Runs a job repeatedly on a schedule that subclasses supply through TimeUntilNextRun.
 * ExecuteJobAsync loops: it asks for the delay, raises JobRuntimeIsUpdated with the resulting
 * absolute time, waits, then raises JobIsStarted, awaits ExecuteJobProvider and raises
 * JobIsCompleted. The loop ends only when the token is cancelled or a non-fatal exception escapes,
 * and both cases are logged and swallowed, so the returned task completes without faulting for
 * those cases.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Scheduler.Core
{
    internal abstract class JobBase
    {
        private readonly IDateTime dateTime;
        private readonly ILogger logger;
        private TimeSpan timeUntilNextRun;

        public event EventHandler JobIsStarted;

        public event EventHandler JobIsCompleted;

        public event EventHandler<DateTime> JobRuntimeIsUpdated;

        public abstract TimeSpan TimeUntilNextRun();

        //Properties
        public Func<CancellationToken, Task> ExecuteJobProvider { get; set; }

        public Common.JsonObjects.Schedule CurrentSchedule { get; set; } = new Common.JsonObjects.Schedule();

        protected ILogger Logger => logger;

        protected IDateTime ScheduledDateTime => dateTime;

        public JobBase(IDateTime dateTime, ILogger logger)
        {
            this.dateTime = dateTime;
            this.logger = logger;
            timeUntilNextRun = TimeSpan.Zero;
            // Empty handlers keep each event non-null, so raising it works with no subscriber
            // attached.
            JobIsStarted += delegate{};
            JobIsCompleted += delegate{};
            JobRuntimeIsUpdated += delegate{};
        }

        public async Task ExecuteJobAsync(CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                while (true)
                {
                    timeUntilNextRun = TimeUntilNextRun();
                    // The next-run time is the current time plus the delay; the log line below
                    // reads the clock again, so its value can differ slightly.
                    JobRuntimeIsUpdated?.Invoke(this, ScheduledDateTime.GetCurrentDateTime().AddTicks(timeUntilNextRun.Ticks));
                    Logger.LogDebug($"Next time job will run will be in: {ScheduledDateTime.GetCurrentDateTime().AddTicks(timeUntilNextRun.Ticks)}");
                    // Cancelling the token during the wait throws OperationCanceledException,
                    // which leaves the loop through the first catch.
                    await Task.Delay(timeUntilNextRun, ct);
                    JobIsStarted?.Invoke(this, EventArgs.Empty);
                    await ExecuteJobProvider?.Invoke(ct);
                    JobIsCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation($"Job was cancelled from {GetType()}");
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                logger.LogError($"Error occured while running job: {ex}");
            }
        }
    }
}
