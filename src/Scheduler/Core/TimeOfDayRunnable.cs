namespace Landanix.Plugin.Scheduler.Core;

/// <summary>
/// Where a time of day lies against a time slot.
/// </summary>
public enum TimeOfDayRunnable
{
    TooEarly,
    CanRun,
    TooLate
}
