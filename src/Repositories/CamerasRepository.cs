using Microsoft.EntityFrameworkCore;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Models;

namespace Landanix.Plugin.Repositories
{
    /// <summary>
    /// Each call opens and disposes its own context, so returned cameras are detached.
    /// </summary>
    public class CamerasRepository : ICamerasRepository
    {
        private readonly IDbContextFactory<DatabaseContext> databaseContextFactory;

        public CamerasRepository(IDbContextFactory<DatabaseContext> databaseContextFactory)
        {
            this.databaseContextFactory = databaseContextFactory;
        }

        public async Task<List<CameraEntity>> GetCamerasAsync()
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            return await context.Cameras.OrderBy(camera => camera.Id).ToListAsync();
        }

        public async Task<CameraEntity> GetCameraAsync(long id)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            return await context.Cameras.FindAsync(id);
        }

        public async Task<bool> AddCameraAsync(CameraEntity camera)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            await context.Cameras.AddAsync(camera);
            return await context.SaveChangesAsync() > 0;
        }

        public async Task<bool> UpdateCameraAsync(CameraEntity camera)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            CameraEntity entity = await context.Cameras.FindAsync(camera.Id);
            if (entity == null)
            {
                return false;
            }

            context.Entry(entity).CurrentValues.SetValues(camera);
            await context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> RemoveCameraAsync(long id)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            CameraEntity entity = await context.Cameras.FindAsync(id);
            if (entity == null)
            {
                return false;
            }

            context.Cameras.Remove(entity);
            return await context.SaveChangesAsync() > 0;
        }
    }
}
