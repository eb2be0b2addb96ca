/*
 * Defines a job that the loop in the base class reruns on a fixed three-minute interval, whatever
 * the current time is.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Landanix.Plugin.Scheduler.Core
{
    internal sealed class AlwaysScheduleJob : JobBase
    {
        private const int IntervalInMinutes = 3;

        public AlwaysScheduleJob(IDateTime dateTime, ILogger logger) : base(dateTime, logger)
        {
            // Do Nothing
        }

        public override TimeSpan TimeUntilNextRun() => TimeSpan.FromMinutes(IntervalInMinutes);
    }
}
