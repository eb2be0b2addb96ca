/*
 * Provides DateTime helpers that move to the next day and that set or truncate the time of day.
 */
using System;

namespace Landanix.Plugin.Scheduler.Extensions
{
    internal static class DateTimeExtensions
    {
        internal static DateTime NextDay(this DateTime current) => current.AddDays(1d);

        /// <summary>
        /// Keeps only the date and adds the hour and minute, so any seconds in newTime are dropped;
        /// e.g. 15:45:30 with newTime 08:20 gives 08:20:00 on the same day.
        /// </summary>
        internal static DateTime SetNewTime(this DateTime current, TimeOnly newTime) => current.Date.AddHours(newTime.Hour)
                                                                                               .AddMinutes(newTime.Minute);

        /// <summary>
        /// Subtracts the minute, second and millisecond parts but keeps the hour, so 10:37:12.500
        /// becomes 10:00:00; ticks below one millisecond remain.
        /// </summary>
        internal static DateTime ClearMinutesAndSeconds(this DateTime current) => current.AddMinutes(-1 * current.Minute)
                                                                                         .AddSeconds(-1 * current.Second)
                                                                                         .AddMilliseconds(-1 * current.Millisecond);

        /// <summary>
        /// Also subtracts the hour, giving midnight of the same day apart from any sub-millisecond
        /// ticks.
        /// </summary>
        internal static DateTime ClearHourAndMinutesAndSeconds(this DateTime current) => current.AddHours(-1 * current.Hour)
                                                                                         .AddMinutes(-1 * current.Minute)
                                                                                         .AddSeconds(-1 * current.Second)
                                                                                         .AddMilliseconds(-1 * current.Millisecond);
    }
}
