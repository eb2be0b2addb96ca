/*
 * Declares a cancellable fetch of BookmarkInfo items for a read-only list of cameras.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Transfer;

public interface IBookmarkService
{
    Task<List<BookmarkInfo>> GetBookmarks(IReadOnlyList<CameraEntity> cameras, CancellationToken ct);
}
