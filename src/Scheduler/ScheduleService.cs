/*
 * Reads the schedule list from ACS over HTTP. It passes a changed schedule to the subscribers of
 * TriggerScheduleHasChanged, synchronously on the caller's thread.
 */
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Scheduler;

public class ScheduleService : GenericServiceBase<ScheduleService>, IScheduleService
{
    public ScheduleService(ILogger<ScheduleService> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public event EventHandler<Schedule> TriggerScheduleHasChanged;

    /// <summary>
    /// An empty list when ACS cannot be read.
    /// </summary>
    public async Task<ScheduleList> GetScheduleListAsync(CancellationToken ct)
    {
        try
        {
            return await HttpClientFactory.GetAsync<ScheduleList>(StringConstants.GetScheduleListUrl, ct) ?? new ScheduleList();
        }
        catch (Exception e) when (e.IsNotFatal() && e is not OperationCanceledException)
        {
            // Cancellation still reaches the caller. Any other non-fatal failure is logged and
            // gives an empty list, as a null body does.
            LogError($"Could not get schedules from ACS {e.Message}", e);
            return new ScheduleList();
        }
    }

    public void TriggerReloadOfSchedule(Schedule schedule) => TriggerScheduleHasChanged?.Invoke(this, schedule);
}
