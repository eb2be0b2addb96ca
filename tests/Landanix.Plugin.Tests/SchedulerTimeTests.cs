/*
 * Tests ScheduledJob.TimeUntilNextRun against a fixed weekly schedule read at a fixed clock, and
 * how TimeOfDayRunnableCalculator treats a midnight end. The schedule has nine-to-five slots on
 * Monday and Tuesday and two Wednesday slots, with the later one stored first.
 */
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Scheduler.Core;
using Landanix.Plugin.Scheduler.Util;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landanix.Plugin.Tests;

public class SchedulerTimeTests
{
    /// <summary>
    /// Always returns the time it was built with.
    /// </summary>
    private sealed class FixedDateTime(DateTime now) : IDateTime
    {
        public DateTime GetCurrentDateTime() => now;
    }

    // 2026-12-14 is a Monday.
    private static TimeSpan TimeUntilNextRun(int day, int hour, int minute, params Override[] overrides)
    {
        // The clock is set to the given day of the month; with day 14 a Monday, day 16 is a
        // Wednesday and day 17 a Thursday.
        var job = new ScheduledJob(new FixedDateTime(new DateTime(2026, 12, day, hour, minute, 0)), NullLogger.Instance)
        {
            CurrentSchedule = new Schedule
            {
                TimeSlots =
                [
                    new TimeSlot { Weekday = DayOfWeek.Monday, StartTime = new TimeOnly(9, 0), EndTime = new TimeOnly(17, 0) },
                    new TimeSlot { Weekday = DayOfWeek.Tuesday, StartTime = new TimeOnly(9, 0), EndTime = new TimeOnly(17, 0) },
                    // Stored later slot first.
                    new TimeSlot { Weekday = DayOfWeek.Wednesday, StartTime = new TimeOnly(14, 0), EndTime = new TimeOnly(16, 0) },
                    new TimeSlot { Weekday = DayOfWeek.Wednesday, StartTime = new TimeOnly(9, 0), EndTime = new TimeOnly(12, 0) },
                ],
                Overrides = overrides.ToList(),
            }
        };
        return job.TimeUntilNextRun();
    }

    /// <summary>
    /// At 08:00 on Monday, the slot opens at 09:00, one hour later.
    /// </summary>
    [Fact]
    public void TooEarlyWaitsForTheSlotStart() => Assert.Equal(TimeSpan.FromHours(1), TimeUntilNextRun(14, 8, 0));

    [Fact]
    public void InsideASlotRunsAtTheNextFullHour()
    {
        // At 10:37 on Monday, the next full hour is 23 minutes away. At 10:30 on Wednesday, the
        // time falls in the morning slot even though the afternoon slot is stored first, giving 30
        // minutes.
        Assert.Equal(TimeSpan.FromMinutes(23), TimeUntilNextRun(14, 10, 37));
        Assert.Equal(TimeSpan.FromMinutes(30), TimeUntilNextRun(16, 10, 30));
    }

    /// <summary>
    /// At 18:00 on Monday, the day's slot is over, and Tuesday's slot at 09:00 is 15 hours away.
    /// </summary>
    [Fact]
    public void AfterTheLastSlotRunsAtTheNextDaysSlot() => Assert.Equal(TimeSpan.FromHours(15), TimeUntilNextRun(14, 18, 0));

    [Fact]
    public void AnOverrideDayRunsAtTheOverridesEnd()
    {
        var lunch = new Override
        {
            ActiveDate = new DateOnly(2026, 12, 14),
            TimeSlots = [new TimeSlot { Weekday = DayOfWeek.Monday, StartTime = new TimeOnly(12, 0), EndTime = new TimeOnly(14, 0) }],
        };
        // The override's slot ends at 14:00, 90 minutes after 12:30. That holds on Monday and also
        // on Thursday, which has no weekly slot.
        Assert.Equal(TimeSpan.FromMinutes(90), TimeUntilNextRun(14, 12, 30, lunch));
        // A Thursday, which has no weekly slots.
        lunch.ActiveDate = new DateOnly(2026, 12, 17);
        Assert.Equal(TimeSpan.FromMinutes(90), TimeUntilNextRun(17, 12, 30, lunch));
    }

    [Fact]
    public void AMidnightEndKeepsTheSlotOpenUntilTheDayEnds()
    {
        // The slot starts at 18:00 and ends at midnight; the zero end is read as the end of the
        // day, so 23:59 can run while 17:59 is still too early.
        var calculator = new TimeOfDayRunnableCalculator(18, 0, 0, 0);
        Assert.Equal(TimeOfDayRunnable.CanRun, calculator.Calculate(new DateTime(2026, 12, 14, 23, 59, 0)));
        Assert.Equal(TimeOfDayRunnable.TooEarly, calculator.Calculate(new DateTime(2026, 12, 14, 17, 59, 0)));
    }
}
