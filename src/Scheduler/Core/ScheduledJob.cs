using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Scheduler.Extensions;
using Landanix.Plugin.Scheduler.Util;

namespace Landanix.Plugin.Scheduler.Core;

internal sealed class ScheduledJob : JobBase
{
    //We sleep if schedule not set
    private const int TimeoutIfTimeSlotsIsMissingInMinutes = 1;

    public ScheduledJob(IDateTime dateTime, ILogger logger) : base(dateTime, logger)
    {
    }
    
    /// <summary>
    /// Calculate time until next run
    ///
    /// It will return best time for next run based on current schedule
    ///
    /// If schedule is empty, it will sleep for 1 minute to wait for schedule to be set.
    /// </summary>
    public override TimeSpan TimeUntilNextRun()
    {
        var nextRunTime = ScheduledDateTime.GetCurrentDateTime();
        if (CurrentSchedule.TimeSlots.IsEmpty())
        {
            Logger.LogWarning("Time slot is empty, we will skip running any calculations and just sleep for 1 minute to try again.");
            return TimeSpan.FromMinutes(TimeoutIfTimeSlotsIsMissingInMinutes);
        }
       

        // Loops until a slot or override yields a time; weekdays with no slots are skipped, and
        // because TimeSlots is not empty some weekday always matches within seven days.
        while (true)
        {
                      
            var currentDayTimeSlots =
                 CurrentSchedule.TimeSlots.Where(s => s.Weekday == nextRunTime.DayOfWeek);

            // An override for the date takes precedence, even on a weekday with no slots, but it
            // only returns when the override slot is runnable at nextRunTime; otherwise the weekly
            // slots are used.
            if (IsScheduleOverridden(nextRunTime, out var timeUntilOverrideRun))
            {
                return timeUntilOverrideRun;
            }

            //If no schedule exists for current weekday we skip to another day. 
            if (currentDayTimeSlots.IsEmpty())
            {
                nextRunTime = nextRunTime.NextDay().ClearHourAndMinutesAndSeconds();
                continue;
            }
            
            //We filter out schedule for current day, earliest slot first
            var timeSlots = new Queue<TimeSlot>(currentDayTimeSlots.OrderBy(s => s.StartTime));

           

            var foundNextRunTimeForScheduleTimeSlot = false;
            //This loop will iterate through all schedules for current day
            while (!foundNextRunTimeForScheduleTimeSlot)
            {
                //We just peek first item and if schedule has just one time slot,we don't remove it from the queue so we can test other conditions
                var currentTimeSlot = timeSlots.Count == 1 ? timeSlots.Peek() : timeSlots.Dequeue();
                // With one slot left it was peeked, not dequeued, so this is true; with more, it
                // compares against the next queued slot.
                var isLastTimeSlot = currentTimeSlot == timeSlots.Peek();
                // Calculate the duration until the next scheduled time
                var timeOfDayRunnableCalculator = new TimeOfDayRunnableCalculator(currentTimeSlot);

                var timeSlotStatus = HandleTimeSlotStatuses(timeOfDayRunnableCalculator, nextRunTime, currentTimeSlot, out var updatedNextRunTime);

                switch (timeSlotStatus)
                {
                    case TimeOfDayRunnable.CanRun:
                    {
                        // The span is measured against a fresh clock read, so it can be slightly
                        // smaller than the gap computed earlier in the loop.
                        return TimeSpan.FromTicks(updatedNextRunTime.Ticks - ScheduledDateTime.GetCurrentDateTime().Ticks);
                    }

                    case TimeOfDayRunnable.TooLate: //if it is too late we start next day
                    {
                        // Only after the last slot of the day is too late does the search move to
                        // midnight of the next day; earlier slots are dropped and the next one
                        // tried.
                        if (isLastTimeSlot)
                        {
                            nextRunTime = nextRunTime.NextDay().ClearHourAndMinutesAndSeconds();
                            foundNextRunTimeForScheduleTimeSlot = true;
                        }

                        break;
                    }

                    case TimeOfDayRunnable.TooEarly:
                    {
                        // Jumps to the slot start on the same date, so the next pass reports
                        // CanRun at exactly StartTime.
                        nextRunTime = nextRunTime.Date.SetNewTime(currentTimeSlot.StartTime);
                        foundNextRunTimeForScheduleTimeSlot = true;
                        break;
                    }
                }
                
            }
        }
    }

    

    private TimeOfDayRunnable HandleTimeSlotStatuses(TimeOfDayRunnableCalculator timeOfDayRunnableCalculator, DateTime nextRunTime,
        TimeSlot currentTimeSlot, out DateTime updatedNextRunTime)
    {
        var timeSlotStatus = timeOfDayRunnableCalculator.Calculate(nextRunTime);
        updatedNextRunTime = nextRunTime;

        if (timeSlotStatus == TimeOfDayRunnable.CanRun)
        {
            // An exact match with StartTime is returned unchanged, so a time moved to the slot
            // start by TooEarly runs as is.
            if (TimeOnly.FromDateTime(nextRunTime).Ticks == currentTimeSlot.StartTime.Ticks)
            {
                Logger.LogInformation($"Found next runtime: {nextRunTime} with schedule");
                updatedNextRunTime = nextRunTime;
                return TimeOfDayRunnable.CanRun;
            }


            //CurrentDateTime minutes and seconds are not significant when calculating next runtime 
            nextRunTime = nextRunTime.ClearMinutesAndSeconds();
            
            //If schedule for tomorrow
            if (nextRunTime.Date > ScheduledDateTime.GetCurrentDateTime().Date)
            {
                nextRunTime = nextRunTime.ClearHourAndMinutesAndSeconds();
                nextRunTime = nextRunTime.Date.SetNewTime(currentTimeSlot.StartTime);
            }

            //If schedule for today just increase hour if we are passed time slot start time.
            if (nextRunTime.Date == ScheduledDateTime.GetCurrentDateTime().Date)
            {
                // Only when the hour matches the current hour and the truncated time is already
                // past is the run pushed one hour ahead, e.g. 10:37 becomes 11:00.
                if (nextRunTime.Hour == ScheduledDateTime.GetCurrentDateTime().Hour)
                {
                    if (ScheduledDateTime.GetCurrentDateTime().Ticks > nextRunTime.Ticks)
                    {
                        nextRunTime = nextRunTime.AddHours(1);
                        //Once we increase hour, we want to re-calculate runnable status if it is not too late, because time slot can be open in only one hour.
                        if (timeOfDayRunnableCalculator.Calculate(nextRunTime) == TimeOfDayRunnable.TooLate)
                        {
                            nextRunTime = nextRunTime.ClearHourAndMinutesAndSeconds();
                            nextRunTime = nextRunTime.Date.SetNewTime(currentTimeSlot.EndTime);
                        }
                    }
                }
            }

            updatedNextRunTime = nextRunTime;
            return TimeOfDayRunnable.CanRun;
        }
        
        return timeSlotStatus;
    }

    private bool IsScheduleOverridden(DateTime nextRunTime, out TimeSpan timeUntilOverrideRun)
    {
        
        //We first check if schedule is overridden
        var currentDayOverride =
            CurrentSchedule.Overrides.FirstOrDefault(s =>
                s.ActiveDate == DateOnly.FromDateTime(nextRunTime));

        timeUntilOverrideRun = TimeSpan.Zero;
        if (currentDayOverride != null)
        {
            // Only the first time slot of an override is used; an override with no slots makes
            // First throw.
            var overrideTimeSlot = currentDayOverride.TimeSlots.First();
            var timeOfDayRunnableCalculator = new TimeOfDayRunnableCalculator(overrideTimeSlot);
            
            var status = timeOfDayRunnableCalculator.Calculate(nextRunTime);
     
            if (status == TimeOfDayRunnable.CanRun)
            {
                // A runnable override schedules the run at its EndTime on that date, e.g. EndTime
                // 18:45 gives 18:45 today.
                nextRunTime = nextRunTime.Date.AddHours(overrideTimeSlot.EndTime.Hour).AddMinutes(overrideTimeSlot.EndTime.Minute);
                Logger.LogWarning($"Found next runtime too: {nextRunTime} with schedule");
                timeUntilOverrideRun =
                    TimeSpan.FromTicks(nextRunTime.Ticks - ScheduledDateTime.GetCurrentDateTime().Ticks);
                return true;
            }
        }

        return false;
    }
}
