using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Connections.Extensions;
using System.Collections.Generic;

namespace Landanix.Plugin.DataExport
{
    /// <summary>
    /// Service for integrating with Axis event rest api for bookmarks.
    /// 
    /// Call <see cref="UploadBookmarkAsync"/> to upload bookmark.
    /// </summary>
    public class BookmarkExportService : GenericServiceBase<BookmarkExportService>, IBookmarkExportService
    {
        private readonly Configuration.Configuration configuration;

        public BookmarkExportService(IHttpClientFactory httpClientFactory, Configuration.Configuration configuration) : base(httpClientFactory)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Uploads a new bookmark.
        /// </summary>
        /// <param name="bookmark">The bookmark to export.</param>
        /// <param name="cameraId">Camera id to add export bookamrk to.</param>
        /// <param name="ct">Cancellation Token.</param>
        public async Task<HttpResponseMessage> UploadBookmarkAsync(AcsBookmarkDto bookmark, string cameraId, CancellationToken ct)
        {
            // The token is read at call time. The camera id is sent under the container user id
            // header, and a license is always required.
            var headers = new Dictionary<string, string>
                           {
                               { StringConstants.AuthToken, configuration.AuthenticationToken.EncodeString() },
                               { StringConstants.HeaderContainerUserId, cameraId.EncodeString() },
                               { StringConstants.HeaderRequireLicense, bool.TrueString.EncodeString() }
                           };

            // The content is disposed only after the awaited post has completed.
            using var httpContent = this.HttpClientFactory.GetStringContentData(bookmark);

            // The caller owns the returned response and must dispose it.
            return await this.HttpClientFactory.PostAsync(StringConstants.StoreAcsBookmark,
                                                          httpContent,
                                                          headers,
                                                          ct,
                                                          "application/json");
        }
    }
}
