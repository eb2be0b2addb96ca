using Microsoft.EntityFrameworkCore;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Models;

namespace Landanix.Plugin.Repositories
{
    /// <summary>
    /// Each call opens and disposes its own context, so returned bookmarks are detached.
    /// </summary>
    public class BookmarkRepository : IBookmarkRepository
    {
        private readonly IDbContextFactory<DatabaseContext> databaseContextFactory;

        public BookmarkRepository(IDbContextFactory<DatabaseContext> databaseContextFactory)
        {
            this.databaseContextFactory = databaseContextFactory;
        }

        /// <summary>
        /// The bookmarks of the given cameras.
        /// </summary>
        public async Task<List<BookmarkEntity>> GetBookmarksAsync(List<CameraEntity> cameras)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            var cameraIds = cameras.Select(camera => camera.CameraId).ToList();
            return await context.Bookmarks.Where(bookmark => cameraIds.Contains(bookmark.CameraId)).ToListAsync();
        }

        public async Task<bool> AddBookmarkAsync(BookmarkEntity bookmark)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            await context.Bookmarks.AddAsync(bookmark);
            return await context.SaveChangesAsync() > 0;
        }

        public async Task<bool> BookmarkExistsAsync(string bookmarkId)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            return await context.Bookmarks.AnyAsync(bookmark => bookmark.BookmarkId == bookmarkId);
        }

        /// <summary>
        /// False when no bookmark has this id on this camera.
        /// </summary>
        public async Task<bool> UpdateBookmarkAsync(string bookmarkId, string cameraId, bool bookmarkUploaded)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            var entity = await context.Bookmarks.FirstOrDefaultAsync(bookmark => bookmark.BookmarkId == bookmarkId && bookmark.CameraId == cameraId);
            if (entity == null)
            {
                return false;
            }

            entity.BookmarkUploaded = bookmarkUploaded;
            await context.SaveChangesAsync();
            return true;
        }
    }
}
