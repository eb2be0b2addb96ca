/*
 * Event arguments carrying schedule change data, which starts as a new instance rather than null.
 */
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Events.Model
{
	public class ScheduleChangeEventArgs : EventArgs
	{
		public ScheduleChangeEventData ScheduleChangeEventData { get; set; } = new ();
	}
}
