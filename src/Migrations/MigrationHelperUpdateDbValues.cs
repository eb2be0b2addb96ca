using Microsoft.EntityFrameworkCore;

using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Models;

namespace Landanix.Plugin.Migrations
{
	internal static class MigrationHelperUpdateDbValues
	{
		/// <summary>
		/// We changed our generated values to ensure we always have correct container id's,
		/// so therefore we update already existing values
		/// </summary>
		internal static async Task UpdateContainerIdWithCorrectValuesAsync(this DatabaseContext databaseContext)
		{
			// Only recordings not yet uploaded are touched, so ids already sent to the server stay
			// as they are; each one gets its own new Guid.
			var recordedMediaEntities = await databaseContext.RecordedMedia.Where(r => r.ContainerId == Guid.Empty && r.RecordingUploaded == 0).ToListAsync();

			if (recordedMediaEntities.Any())
			{
				foreach (RecordedMediaEntity recording in recordedMediaEntities)
				{
					recording.ContainerId = Guid.NewGuid();
				}
			}

			// Saves even when nothing was changed; running this again finds no empty ids and does
			// nothing.
			await databaseContext.SaveChangesAsync();
		}

		/// <summary>
		/// We changed our generated values to ensure we always have correct trigger time's,
		/// so therefore we update already existing values
		/// </summary>
		internal static async Task UpdateTriggerTimeWithCorrectValuesAsync(this DatabaseContext databaseContext)
		{
			// DateTime.MinValue marks a trigger time that was never set; uploaded recordings keep
			// their stored value.
			var recordedMediaEntities = await databaseContext.RecordedMedia.Where(r => r.TriggerTime == DateTime.MinValue && r.RecordingUploaded == 0).ToListAsync();

			if (recordedMediaEntities.Any())
			{
				foreach (RecordedMediaEntity recording in recordedMediaEntities)
				{
					// Falls back to the start time; a recording whose start time is also MinValue
					// stays unchanged.
					recording.TriggerTime = recording.StartTime;
				}
			}

			await databaseContext.SaveChangesAsync();
		}
	}
}
