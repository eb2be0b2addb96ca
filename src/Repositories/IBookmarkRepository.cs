/*
 * Declares bookmark storage: reading bookmarks for a camera list, adding one, checking existence
 * by id, and updating a bookmark's camera id and uploaded flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Repositories;

public interface IBookmarkRepository
{
    Task<List<BookmarkEntity>> GetBookmarksAsync(List<CameraEntity> cameras);
    Task<bool> AddBookmarkAsync(BookmarkEntity bookmark);
    Task<bool> BookmarkExistsAsync(string bookmarkId);
    Task<bool> UpdateBookmarkAsync(string bookmarkId, string cameraId, bool bookmarkUploaded);
}
