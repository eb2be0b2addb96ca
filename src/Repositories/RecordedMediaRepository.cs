/*
 * Stores and queries recorded media entries, each tied to a camera id, using a fresh database
 * context from the injected factory for every call. Both read methods sort by StartTime and then
 * EndTime, and return an empty list instead of null when the set is unavailable. Adding rejects an
 * entry whose camera, start, end and trigger all match an existing row. Updating and removing
 * first find the row by Id and return false when it is absent.
 */
using Microsoft.EntityFrameworkCore;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Models;
using Landanix.Plugin.Repositories.Util;

namespace Landanix.Plugin.Repositories
{
    public class RecordedMediaRepository : IRecordedMediaRepository
    {
        private readonly IDbContextFactory<DatabaseContext> databaseContextFactory;

        public RecordedMediaRepository(IDbContextFactory<DatabaseContext> databaseContextFactory)
		{
            this.databaseContextFactory = databaseContextFactory;
		}

        public async Task<List<RecordedMediaEntity>> GetRecordedMediaAsync()
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            if (DatabaseHelper.IsNull(context.RecordedMedia))
            {
                return Enumerable.Empty<RecordedMediaEntity>().ToList();
            }

            return await context.RecordedMedia.OrderBy(media => media.StartTime).ThenBy(media => media.EndTime).ToListAsync();
        }

        public async Task<List<RecordedMediaEntity>> GetRecordedMediasBelongingToCameraAsync(string cameraId)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            // A null or empty camera id returns an empty list without querying the database.
            if (DatabaseHelper.IsNull(context.RecordedMedia) || string.IsNullOrEmpty(cameraId))
            {
                return Enumerable.Empty<RecordedMediaEntity>().ToList();
            }
            return await context.RecordedMedia?.Where(recordedMedia => recordedMedia.CameraId == cameraId).OrderBy(media => media.StartTime).ThenBy(media => media.EndTime).ToListAsync();
        }

        public async Task<bool> AddRecordedMediaAsync(RecordedMediaEntity recordedMedia)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            // A null argument returns false here, before the duplicate query reads its fields.
            if (DatabaseHelper.IsNull(context.RecordedMedia) || DatabaseHelper.IsNull(recordedMedia))
            {
                return false;
            }

            // A row matching on CameraId, StartTime, EndTime and RecordingTrigger blocks the
            // insert even if Name, QualityLevel or other fields differ, so adding the same
            // recording again returns false.
            if (await context.RecordedMedia.AnyAsync(m => m.CameraId == recordedMedia.CameraId && m.StartTime == recordedMedia.StartTime && m.EndTime == recordedMedia.EndTime && m.RecordingTrigger == recordedMedia.RecordingTrigger))
            {
                return false;
            }

            await context.RecordedMedia.AddAsync(recordedMedia);

            int records = await context.SaveChangesAsync();

            return records > 0;
        }

        public async Task<bool> UpdateRecordedMediaAsync(RecordedMediaEntity recordedMedia)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            if (DatabaseHelper.IsNull(context.RecordedMedia))
            {
                return false;
            }

            RecordedMediaEntity entity = await context.RecordedMedia.FindAsync(recordedMedia.Id);
            if (entity == null)
            {
                return false;
            }
            // The row keeps the Id it was found by, and these eight fields overwrite the stored
            // values; no duplicate check is made here, so an update can produce the same
            // four-field combination that AddRecordedMediaAsync refuses.
            entity.RecordingTrigger = recordedMedia.RecordingTrigger;
            entity.CameraId = recordedMedia.CameraId;
            entity.StartTime = recordedMedia.StartTime;
            entity.EndTime = recordedMedia.EndTime;
            entity.RecordingUploaded = recordedMedia.RecordingUploaded;
            entity.Name = recordedMedia.Name;
            entity.QualityLevel = recordedMedia.QualityLevel;
            entity.TriggerTime = recordedMedia.TriggerTime;

            context.RecordedMedia?.Update(entity);

            int records = await context.SaveChangesAsync();

            return records > 0;
        }

        public async Task<bool> RemoveRecordedMediaAsync(long id)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            if (DatabaseHelper.IsNull(context.RecordedMedia))
            {
                return false;
            }

            // A missing id returns false without calling SaveChangesAsync; otherwise the removal
            // counts as at least one affected record, so a successful delete returns true.
            RecordedMediaEntity mediaInfo = await context.RecordedMedia.FindAsync(id);
            if (mediaInfo == null)
            {
                return false;
            }

            context.RecordedMedia.Remove(mediaInfo);

            int records = await context.SaveChangesAsync();

            return records > 0;
        }
    }
}
