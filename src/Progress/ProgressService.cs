/*
 * Relays the backup's running state and progress to long-polling clients as internal events.
 * StartAsync attaches handlers to schedule changes, scheduled-job start, done and next-run
 * updates, manual-job start and done, and progress changes. Each handler calls UpdateRunningState
 * with an in-progress flag and a progress string. UpdateRunningState sends one event through a
 * one-slot semaphore. StopAsync detaches the same handlers and then disposes the semaphore.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Scheduler.Core;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Landanix.Plugin.Events;
using Landanix.Plugin.Scheduler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Transfer;


namespace Landanix.Plugin.Progress
{
    public class ProgressService(ILogger<ProgressService> logger, ILongPollingService longPollingService,
        IScheduleService scheduleService, ScheduleManagerService scheduleManagerService, ManualJobManagerService manualJobManagerService,
        IBackupStateAndEventService backupStateAndEventService)
        : GenericServiceBase<ProgressService>(logger), IHostedService
    {
        /// <summary>
        /// A single slot lets only one thread at a time build and send an event, so notifications
        /// raised at once by different services are sent one after another.
        /// </summary>
        private readonly SemaphoreSlim runningStateSemaphore = new(1, 1);


        private void UpdateRunningState(bool isInProgress, string progress)
        {
            // This is a blocking wait, so the thread that raised the event waits here until any
            // earlier send finishes.
            runningStateSemaphore.Wait();
            try
            {
                longPollingService.SendEvents(BuildEvent(isInProgress, progress));
            }
            finally
            {
                // Releasing in finally means a throwing SendEvents still frees the slot, so later
                // updates are not blocked.
                runningStateSemaphore.Release();
            }
        }

        private IList<Event> BuildEvent(bool isInProgress, string progress)
        {
            string eventName = isInProgress ? StringConstants.BackupIsRunningState : StringConstants.BackupIsNotRunningState;
            // CreationTime carries the next backup time rather than a creation time. It is the
            // Never constant when the job is never scheduled, and otherwise NextRunTime formatted
            // with the invariant culture, so the text does not depend on the server's locale.
            string nextBackup = scheduleManagerService.IsJobNeverSchedule ? StringConstants.Never : scheduleManagerService.NextRunTime.ToString(CultureInfo.InvariantCulture);
            LogInformation($"Sent event: {eventName} nextBackupTime: {nextBackup}  sent current datetime: {DateTime.Now} with {progress}");
            // The list always holds exactly one event, flagged as internal.
            return new List<Event>
            {
                new() {
                    CreationTime = nextBackup,
                    EventName = eventName,
                    LastSynced = backupStateAndEventService.LastSynced,
                    Progress = progress,
                    IsInternalEvent = true
                }
            };
        }

        private void UpdateOnScheduleEvent(object sender, Schedule newSchedule)
        {
            LogDebug("UpdateOnScheduleEvent is triggered with schedule: " + newSchedule.Name);
            // A schedule change sends no progress text. The running flag is read from
            // scheduleManagerService when the event fires.
            UpdateRunningState(scheduleManagerService.IsInProgress, string.Empty);
        }

        private void UpdateOnProgressEvent(object sender, string newProgress)
        {
            LogDebug($"{nameof(UpdateOnProgressEvent)} is triggered with progress: {newProgress} from BackupRecordingService");
            // The progress string passes through as received; only this handler sends non-empty
            // progress.
            UpdateRunningState(scheduleManagerService.IsInProgress, newProgress);
        }

        private void UpdateRunningStateOnTriggerEvent(object sender, EventArgs eventArgs)
        {
            LogDebug("UpdateRunningStateOnTriggerEvent is triggered from ScheduleManagerService");
            // One handler serves the three scheduler events, so each of them re-reads
            // IsInProgress, including after a job is done.
            UpdateRunningState(scheduleManagerService.IsInProgress, string.Empty);
        }

        private void ManualJobIsStartedEvent(object sender, EventArgs eventArgs)
        {
            LogDebug("ManualJobIsStartedEvent is triggered from ManualJobManagerService");
            // Here the flag is fixed by which manual-job event fired rather than read from
            // scheduleManagerService.
            UpdateRunningState(true, string.Empty);
        }

        private void ManualJobIsDoneEvent(object sender, EventArgs eventArgs)
        {
            LogDebug("ManualJobIsDoneEvent is triggered from ManualJobManagerService");
            UpdateRunningState(false, string.Empty);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Nothing is sent until one of these subscribed events fires; starting sends no
            // initial state.
            scheduleService.TriggerScheduleHasChanged += UpdateOnScheduleEvent;
            scheduleManagerService.TriggerJobStarted += UpdateRunningStateOnTriggerEvent;
            scheduleManagerService.TriggerJobDone += UpdateRunningStateOnTriggerEvent;
            scheduleManagerService.TriggerJobNextRunTimeUpdated += UpdateRunningStateOnTriggerEvent;
            manualJobManagerService.ManualJobIsStarted += ManualJobIsStartedEvent;
            manualJobManagerService.ManualJobIsDone += ManualJobIsDoneEvent;
            backupStateAndEventService.ProgressChangeEvent += UpdateOnProgressEvent;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            scheduleService.TriggerScheduleHasChanged -= UpdateOnScheduleEvent;
            scheduleManagerService.TriggerJobStarted -= UpdateRunningStateOnTriggerEvent;
            scheduleManagerService.TriggerJobDone -= UpdateRunningStateOnTriggerEvent;
            scheduleManagerService.TriggerJobNextRunTimeUpdated -= UpdateRunningStateOnTriggerEvent;
            manualJobManagerService.ManualJobIsStarted -= ManualJobIsStartedEvent;
            manualJobManagerService.ManualJobIsDone -= ManualJobIsDoneEvent;
            backupStateAndEventService.ProgressChangeEvent -= UpdateOnProgressEvent;
            // The semaphore is disposed only after every handler that uses it has been detached.
            runningStateSemaphore?.Dispose();
            return Task.CompletedTask;
        }
    }
}
