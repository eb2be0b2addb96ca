/*
 * Event arguments carrying server language change data, which starts as a new instance rather than
 * null.
 */
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Events.Model
{
	public class ServerLanguageChangeEventArgs : EventArgs
	{
		public ServerLanguageChangeEventData ServerLanguageChangeEventData { get; set; } = new();
	}
}
