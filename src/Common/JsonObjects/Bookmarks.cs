using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

/// <summary>
/// A bookmark the plug-in has seen, and whether it reached the destination.
/// </summary>
public class BookmarkEntity
{
    public long Id { get; set; }
    public string BookmarkId { get; set; }
    public string CameraId { get; set; }
    public bool BookmarkUploaded { get; set; }
}

public class BookmarkId
{
    public string Id { get; set; }
}

public class BookmarkInfo
{
    public BookmarkId BookmarkId { get; set; }
    public CameraId CameraId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Time { get; set; }
}

public class BookmarksRequest
{
    public List<CameraId> CameraIds { get; set; }
    public IntervalData Interval { get; set; }
    public RangeData Range { get; set; }
}

public class BookmarksResponse
{
    public List<BookmarkInfo> Bookmarks { get; set; }
}

/// <summary>
/// A bookmark as the destination stores it.
/// </summary>
public class AcsBookmarkDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public DateTime Time { get; set; }
}
