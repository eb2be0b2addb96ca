/*
 * Shapes for the schedule list that ACS returns: each schedule carries weekly slots, each a
 * weekday with start and end times of day, plus dated overrides. The collections and ScheduleId
 * start non-null, so they are still readable when the JSON leaves them out.
 */
using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

public class ScheduleList
{
    public List<Schedule> Schedules { get; set; } = new();
}

public class Schedule
{
    public ScheduleId ScheduleId { get; set; } = new();
    public string Name { get; set; }
    public string Type { get; set; }
    public List<TimeSlot> TimeSlots { get; set; } = new();
    public List<Override> Overrides { get; set; } = new();
}

public class ScheduleId
{
    public string Id { get; set; }
}

public class TimeSlot
{
    public DayOfWeek Weekday { get; set; }
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
}

/// <summary>
/// Replaces the weekly time slots on one date.
/// </summary>
public class Override
{
    public DateOnly ActiveDate { get; set; }
    public List<TimeSlot> TimeSlots { get; set; } = new();
}
