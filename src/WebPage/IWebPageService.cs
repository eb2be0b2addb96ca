/*
 * Contract for asking whether the recording backup page exists and for adding or removing a web
 * page, each answered as a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.WebPage;

/// <summary>
/// The plug-in's settings page in ACS.
/// </summary>
public interface IWebPageService
{
    Task<bool> RecordingBackupWebPageExistsAsync(CancellationToken ct);
    Task<bool> PostAddWebPageAsync(AddWebPageRequest webPage, CancellationToken ct);
    Task<bool> PostRemoveWebPageAsync(WebPageData data, CancellationToken ct);
}
