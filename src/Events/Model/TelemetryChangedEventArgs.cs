/*
 * Event arguments carrying telemetry setting change data, which starts as a new instance rather
 * than null.
 */
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Events.Model
{
	public class TelemetryChangedEventArgs : EventArgs
	{
		public TelemetrySettingChangeEventData TelemetryChangeEventData { get; set; } = new();
	}
}
