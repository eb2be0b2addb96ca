/*
 * Always reports a fixed one-day wait until the next run, without consulting any schedule or time
 * slots.
 */
namespace Landanix.Plugin.Scheduler.Core;

internal sealed class NeverScheduleJob(IDateTime dateTime, ILogger logger) : JobBase(dateTime, logger)
{
    private const int IntervalInDays = 1;

    public override TimeSpan TimeUntilNextRun()
    {
        return TimeSpan.FromDays(IntervalInDays);
    }
}
