/*
 * Classifies schedule names and schedule types by comparing them with StringConstants values.
 * Every comparison is ordinal and ignores case.
 */
using Landanix.Plugin.Common;
using System;

namespace Landanix.Plugin.Scheduler.Util
{
    public static class ScheduleTyperHelper
    {
        public static bool IsAlwaysSchedule(string scheduleName) => string.Equals(scheduleName, StringConstants.AlwaysSchedule, StringComparison.OrdinalIgnoreCase);
        public static bool IsNeverSchedule(string scheduleName) => string.Equals(scheduleName, StringConstants.NeverSchedule, StringComparison.OrdinalIgnoreCase);
        public static bool IsCustomScheduleType(string scheduleType) => string.Equals(scheduleType, StringConstants.CustomScheduleType, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns true when the name matches any one of three schedule constants, so a match on
        /// one of them is enough.
        /// </summary>
        public static bool IsScheduledType(string scheduleName)
        {
            return string.Equals(scheduleName, StringConstants.ScheduledExport, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scheduleName, StringConstants.OfficeSchedule, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scheduleName, StringConstants.WeekendSchedule, StringComparison.OrdinalIgnoreCase);
        }
    }
}
