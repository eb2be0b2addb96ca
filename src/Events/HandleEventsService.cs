/*
 * Hosted service that reacts to the events LongPollingService raises. On start it attaches
 * handlers to the language, telemetry and schedule events, and on stop it detaches them. The
 * telemetry handler copies the enabled flag into the shared Configuration. The language handler
 * switches Localization.Culture. The schedule handler fetches the current schedule list and asks
 * the schedule service to reload the matching schedule. Handlers run on whatever thread raises the
 * event, which in LongPollingService is its polling loop.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Axis.Core.Threading;
using Axis.Core.Threading.CrashOnFaulted;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Events.Model;
using Landanix.Plugin.Properties;
using Landanix.Plugin.Scheduler;

namespace Landanix.Plugin.Events;

public class HandleEventsService : GenericServiceBase<HandleEventsService>, IHostedService
{
    private readonly ILongPollingService _longPollingService;
    private readonly Configuration.Configuration _configuration;
    private readonly IScheduleService _scheduleService;

    public HandleEventsService(ILongPollingService longPollingService, Configuration.Configuration configuration, IScheduleService scheduleService, ILogger<HandleEventsService> logger) : base(logger)
    {
        _longPollingService = longPollingService;
        _configuration = configuration;
        _scheduleService = scheduleService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Handlers attached here receive only events raised after StartAsync. StopAsync removes
        // the same delegates, so start and stop are expected to be paired.
        _longPollingService.ServerLanguageChangedEvent += ServerLanguageChangedEvent;
        _longPollingService.TelemetryChangedEvent += TelemetryChangedEvent;
        _longPollingService.ScheduleChangedEvent += ScheduleChangedEvent;

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _longPollingService.ServerLanguageChangedEvent -= ServerLanguageChangedEvent;
        _longPollingService.TelemetryChangedEvent -= TelemetryChangedEvent;
        _longPollingService.ScheduleChangedEvent -= ScheduleChangedEvent;

        return Task.CompletedTask;
    }

    private void TelemetryChangedEvent(object sender, TelemetryChangedEventArgs telemetryChangedEvent)
    {
        // The last telemetry-setting event in a poll batch wins, since LongPollingService raises
        // only that one.
        _configuration.MaySendTelemetryData = telemetryChangedEvent.TelemetryChangeEventData.IsEnabled;
    }

    //Event does not contain schedule data - get the latest version from ACS
    private void ScheduleChangedEvent(object sender, ScheduleChangeEventArgs scheduleChangedEvent)
    {
        try
        {
            // The fetch runs on the thread pool, so this handler returns at once and the polling
            // loop is not held up. The surrounding try/catch covers only starting the task; faults
            // inside it are left to CrashOnFaulted.
            Task.Run(async () =>
            {
                var scheduleList = await _scheduleService.GetScheduleListAsync(CancellationToken.None);

                // An empty list is logged and nothing is reloaded.
                if (scheduleList.Schedules.IsEmpty())
                {
                    LogWarning("Received empty schedulelist from ScheduleChangedEvent");
                    return;
                }

                // Matching ignores case, so an id of "ABC" in the event finds a schedule stored as
                // "abc". With no match the event is dropped without a log entry.
                var scheduleToReload = scheduleList.Schedules.Find(s =>
                    string.Equals(s.ScheduleId.Id,
                        scheduleChangedEvent.ScheduleChangeEventData.ScheduleId, StringComparison.InvariantCultureIgnoreCase));

                if (scheduleToReload != null)
                {
                    _scheduleService.TriggerReloadOfSchedule(scheduleToReload);
                }
            }).CrashOnFaulted();
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Couldn't update schedule with error {e}", e);
        }
    }

    private void ServerLanguageChangedEvent(object sender, ServerLanguageChangeEventArgs serverLanguageChangeEvent)
    {
        try
        {
            // An unknown culture name makes GetCultureInfo throw; the catch logs it and the
            // previous culture stays in place.
            Localization.Culture = CultureInfo.GetCultureInfo(serverLanguageChangeEvent.ServerLanguageChangeEventData.To);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Couldn't update language with error {e}", e);
        }
    }
}
