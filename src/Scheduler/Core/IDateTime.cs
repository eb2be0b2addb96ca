namespace Landanix.Plugin.Scheduler.Core;

/// <summary>
/// The clock the scheduler reads, so a test can fix the time.
/// </summary>
public interface IDateTime
{
    DateTime GetCurrentDateTime();
}
