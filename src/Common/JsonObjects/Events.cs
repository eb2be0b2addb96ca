using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

/// <summary>
/// An ACS event from long polling, or an internal one (backup state) sent on to the web page.
/// EventData is the event's own JSON.
/// </summary>
public class Event
{
    public string EventName { get; set; }
    public object EventData { get; set; }
    public string CreationTime { get; set; }
    public string LastSynced { get; set; }
    public string Progress { get; set; }
    public bool IsInternalEvent { get; set; }
}

public class DeviceEventsSession
{
    public string SessionId { get; set; }
    public int TimeoutInMs { get; set; }
}

public class Subscription
{
    public IList<string> Subscriptions { get; set; }
}

public class ScheduleChangeEventData
{
    public string ScheduleId { get; set; }
}

public class ServerLanguageChangeEventData
{
    public string From { get; set; }
    public string To { get; set; }
}

public class TelemetrySettingChangeEventData
{
    public bool IsEnabled { get; set; }
}

public class AuditEntry
{
    public string PluginId { get; set; }
    public string OccurrenceTime { get; set; }
    public string Message { get; set; }
    public string UserToken { get; set; }
}

public class AlarmEntry
{
    public string PluginId { get; set; }
    public string OccurrenceTime { get; set; }
    public string Message { get; set; }
}

public class EventEntry
{
    public string PluginId { get; set; }
    public string OccurrenceTime { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// An event category on the destination server.
/// </summary>
public class RemoteEventCategory
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Color { get; set; }
    public int? KeepTimeInDays { get; set; }
}
