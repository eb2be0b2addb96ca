/*
 * Supplies the current local system time, via DateTime.Now, as the IDateTime clock.
 */
namespace Landanix.Plugin.Scheduler.Core;

internal sealed class SchedulerDateTime : IDateTime
{
    public DateTime GetCurrentDateTime()
    {
        return DateTime.Now;
    }
}
