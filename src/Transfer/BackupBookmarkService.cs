/*
 * Copies the ACS bookmarks of the selected cameras to the export service and records each one in
 * the local bookmark repository so it is uploaded once. A run reads the ACS bookmarks and the
 * stored records, keeps those with no record or a record not yet marked uploaded, and starts one
 * upload per bookmark concurrently. For each bookmark, a record with BookmarkUploaded false is
 * added if missing, the bookmark is sent, and the record is marked uploaded only after a success
 * status. A failure in one bookmark is logged and sent to telemetry without stopping the others.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration.Extensions;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.Repositories;

namespace Landanix.Plugin.Transfer;

/// <summary>
/// Raised when an uploaded bookmark could not be marked as uploaded in the repository; the
/// per-bookmark handler catches it.
/// </summary>
public class BackupBookmarkException : Exception
{
    public BackupBookmarkException() { }
    public BackupBookmarkException(string message) : base(message) { }
    public BackupBookmarkException(string message, Exception innerException) : base(message, innerException) { }
}

public class BackupBookmarkService : GenericServiceBase<BackupBookmarkService>, IBackupBookmarkService
{
    private readonly IBookmarkService bookmarkService;
    private readonly IBookmarkExportService bookmarkExportService;
    private readonly IBookmarkRepository bookmarkRepository;
    private readonly Configuration.Configuration configuration;

    public BackupBookmarkService(
        IBookmarkService bookmarkService,
        IBookmarkExportService bookmarkExportService,
        IBookmarkRepository bookmarkRepository,
        Configuration.Configuration configuration,
        ILogger<BackupBookmarkService> logger) : base(logger)
    {
        this.bookmarkService = bookmarkService;
        this.bookmarkExportService = bookmarkExportService;
        this.bookmarkRepository = bookmarkRepository;
        this.configuration = configuration;
    }

    public async Task BackupBookmarksAsync(List<CameraEntity> selectedCameras, CancellationToken ct)
    {
        try
        {
            // A null or empty list ends the run with a warning, before any ACS or database call.
            if (selectedCameras is null || selectedCameras.Count == 0)
            {
                LogWarning($"{nameof(BackupBookmarksAsync)}: No cameras selected, backup of bookmarks is cancelled.");
                return;
            }

            var acsBookmarks = await bookmarkService.GetBookmarks(selectedCameras, ct);
            
            var componentBookmarksList = await bookmarkRepository.GetBookmarksAsync(selectedCameras);
            // Keyed by bookmark id alone. ToDictionary throws on a duplicate id, which ends the
            // run before any upload starts.
            var componentBookmarks = componentBookmarksList.ToDictionary(b => b.BookmarkId);

            var bookmarksToUpload = GetBookmarksToUpload(acsBookmarks, componentBookmarks);

            // ToList starts every upload at once, with no limit on concurrency. Each task catches
            // its own non-fatal errors, so those failures leave WhenAll with completed tasks.
            var uploadTasks = bookmarksToUpload.Select(async bookmark =>
            {
                try
                {
                    await BackupSingleBookmarkAsync(bookmark, ct);
                }
                catch (Exception exception) when (exception.IsNotFatal())
                {
                    LogError($"Failed to backup bookmark {bookmark.BookmarkId.Id}: {exception.Message}", exception);
                    AddOrUpdateTelemetryErrors(exception.Message, exception.StackTrace);
                }
            }).ToList();

            await Task.WhenAll(uploadTasks);
        }
        catch (TaskCanceledException)
        {
            LogInformation("Task was cancelled.");
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            LogError($"{nameof(BackupBookmarksAsync)} error occurred with: {ex}", ex);
            AddOrUpdateTelemetryErrors(ex.Message, ex.StackTrace);
        }
    }

    /// <summary>
    /// Returns a list of bookmarks that have not been uploaded.
    /// </summary>
    private static List<BookmarkInfo> GetBookmarksToUpload(
        List<BookmarkInfo> acsBookmarks,
        Dictionary<string, BookmarkEntity> componentBookmarks)
    {
        // Example: ACS returns A, B and C, while the repository holds A marked uploaded and B not
        // marked. A is dropped, and B and C are returned.
        return acsBookmarks.Where(acs =>
            !componentBookmarks.TryGetValue(acs.BookmarkId.Id, out var comp) || !comp.BookmarkUploaded).ToList();
    }

    private async Task BackupSingleBookmarkAsync(BookmarkInfo bookmark, CancellationToken ct)
    {
        // The record is written before the upload with BookmarkUploaded false, so a bookmark whose
        // upload or marking fails is picked again on the next run.
        await AddBookmarkToComponentDb(bookmark);

        var acsBookmarkDto = CreateAcsBookmarkDto(bookmark);
        var uniqueCameraId = configuration.CreateUniqueCameraId(bookmark.CameraId.Id);

        using var response = await bookmarkExportService.UploadBookmarkAsync(acsBookmarkDto, uniqueCameraId, ct);

        // A non-success status becomes an exception that the per-bookmark handler reports, and the
        // record stays unmarked.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Failed to upload bookmark {bookmark.BookmarkId.Id}. Status Code: {response.StatusCode}.");
        }

        LogInformation($"Bookmark {bookmark.BookmarkId.Id} for camera {bookmark.CameraId.Id} successfully uploaded.");

        // If this update fails after a successful upload, the record keeps BookmarkUploaded false
        // and the bookmark is uploaded again on a later run.
        var result = await bookmarkRepository.UpdateBookmarkAsync(bookmark.BookmarkId.Id, bookmark.CameraId.Id, true);
        if (!result)
        {
            throw new BackupBookmarkException(
                $"Failed to update bookmark {bookmark.BookmarkId.Id} for camera {bookmark.CameraId.Id}.");
        }
    }

    private async Task AddBookmarkToComponentDb(BookmarkInfo bookmark)
    {
        // An existing record is left untouched, including its uploaded flag.
        var exists = await bookmarkRepository.BookmarkExistsAsync(bookmark.BookmarkId.Id);
        if (!exists)
        {
            await bookmarkRepository.AddBookmarkAsync(new BookmarkEntity
            {
                BookmarkId = bookmark.BookmarkId.Id,
                CameraId = bookmark.CameraId.Id,
                BookmarkUploaded = false,
            });

            LogInformation($"Bookmark {bookmark.BookmarkId.Id} added to component db");
        }
    }

    private static AcsBookmarkDto CreateAcsBookmarkDto(BookmarkInfo bookmark)
    {
        // Time is parsed with the invariant culture, so the expected format does not depend on the
        // machine's locale. An unparsable value throws FormatException after the local record has
        // been added but before any upload.
        return new AcsBookmarkDto
        {
            Description = bookmark.Description,
            Name = bookmark.Name,
            Time = DateTime.Parse(bookmark.Time, CultureInfo.InvariantCulture),
        };
    }
}
