using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Scheduler;

/// <summary>
/// The ACS server's schedules, and the signal that the backup's schedule changed.
/// </summary>
public interface IScheduleService
{
    event EventHandler<Schedule> TriggerScheduleHasChanged;

    Task<ScheduleList> GetScheduleListAsync(CancellationToken ct);

    void TriggerReloadOfSchedule(Schedule schedule);
}
