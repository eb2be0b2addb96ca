/*
 * Decides whether a time of day falls before, inside or after a start-to-end window. The window
 * comes either from a TimeSlot or from explicit hours and minutes.
 */
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Scheduler.Core;
using System;

namespace Landanix.Plugin.Scheduler.Util
{
    internal sealed class TimeOfDayRunnableCalculator
    {
        private readonly int startHour;
        private readonly int startMinute;
        private readonly int endHour;
        private readonly int endMinute;

        internal TimeOfDayRunnableCalculator(TimeSlot timeSlot) : this(timeSlot.StartTime.Hour, timeSlot.StartTime.Minute, timeSlot.EndTime.Hour, timeSlot.EndTime.Minute)
        {
            // Do Nothing
        }

        internal TimeOfDayRunnableCalculator(int startHour, int startMinute, int endHour, int endMinute)
        {
            this.startHour = startHour;
            this.startMinute = startMinute;
            // An end hour of 0 is treated as 24, so a window ending at midnight covers the rest of
            // the day; e.g. with 22:00 to 00:00, 23:59 gives CanRun.
            this.endHour = endHour == 0 ? 24 : endHour;
            this.endMinute = endMinute;
        }

        /// <summary>
        /// Only the hour and minute of nextRun are compared, with the start inclusive and the end
        /// exclusive; e.g. with 09:00 to 17:30, 17:29 gives CanRun and 17:30 gives TooLate.
        /// </summary>
        internal TimeOfDayRunnable Calculate(DateTime nextRun)
        {
            if (nextRun.Hour < startHour ||
                nextRun.Hour == startHour && nextRun.Minute < startMinute)
            {
                return TimeOfDayRunnable.TooEarly;
            }
            if (nextRun.Hour < endHour ||
                nextRun.Hour == endHour && nextRun.Minute < endMinute)
            {
                return TimeOfDayRunnable.CanRun;
            }
            return TimeOfDayRunnable.TooLate;
        }
    }
}
