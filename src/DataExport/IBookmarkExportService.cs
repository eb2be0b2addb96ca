/*
 * Declares an upload of one ACS bookmark for a camera id that returns the raw HttpResponseMessage.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;

namespace Landanix.Plugin.DataExport;

public interface IBookmarkExportService
{
    Task<HttpResponseMessage> UploadBookmarkAsync(AcsBookmarkDto bookmark, string cameraId, CancellationToken ct);
}
