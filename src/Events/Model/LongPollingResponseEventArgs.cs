/*
 * Event arguments carrying the events from one long-polling response; the list starts empty rather
 * than null.
 */
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Events.Model
{
	public class LongPollingResponseEventArgs : EventArgs
	{
		public IList<Event> Events { get; set; } = new List<Event>();
	}
}
