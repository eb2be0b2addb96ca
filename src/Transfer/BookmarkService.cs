/*
 * Fetches bookmarks for a set of cameras from a remote endpoint. GetBookmarks rejects a missing or
 * empty camera list, builds the request with GetBookmarksRequest, posts it through the inherited
 * HttpClientFactory and returns the bookmarks carried by the response.
 */
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Transfer
{
    public class BookmarkService : GenericServiceBase<BookmarkService>, IBookmarkService
    {
        public BookmarkService(ILogger<BookmarkService> logger, IHttpClientFactory httpClientFactory)
            : base(logger, httpClientFactory)
        {
        }

        public async Task<List<BookmarkInfo>?> GetBookmarks(IReadOnlyList<CameraEntity>? cameras, CancellationToken ct)
        {
            // A null or empty list logs a warning and returns null rather than an empty list, so
            // callers must handle a null result.
            if (cameras == null || cameras.Count == 0)
            {
                LogWarning("GetBookmarks: No cameras selected, backup of bookmarks is cancelled.");
                return null;
            }

            var request = GetBookmarksRequest(cameras);

            var response = await HttpClientFactory.PostAsync<BookmarksResponse, BookmarksRequest>(
                StringConstants.GetBookmarksUrl, request, ct
            
            );

            // The response's list is passed back as is, with no filtering or sorting.
            return response.Bookmarks;
        }

        /// <summary>
        /// Static and uses no instance state. Each camera adds one CameraId in list order, and the
        /// time window ends at the moment of the call.
        /// </summary>
        internal static BookmarksRequest GetBookmarksRequest(IReadOnlyList<CameraEntity> cameras)
        {
            return new BookmarksRequest
            {
                CameraIds = cameras.Select(c => new CameraId
                {
                    Id = c.CameraId
                }).ToList(),

                Interval = new IntervalData
                {
                    // To get bookmarks from/to all times 
                    StartTime = DateTimeOffset.MinValue,
                    StopTime = DateTimeOffset.Now
                },
                Range = new RangeData
                {
                    StartIndex = 0,
                    NumberOfElements = Int32.MaxValue // To get all the bookmarks
                }
            };
            }
        }
    }
