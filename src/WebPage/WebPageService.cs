using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using System.Text.Json;
using Range = Landanix.Plugin.Common.JsonObjects.Range;


namespace Landanix.Plugin.WebPage;

internal class WebPageService : GenericServiceBase<WebPageService>, IWebPageService
{
    public WebPageService(IHttpClientFactory httpClientFactory) : base(httpClientFactory) { }

    /// <summary>
    /// Checks if the webpage has already been added to Program Center. This can
    /// be tested by checking if it exists in the list of web pages returned by
    /// Program Center. We don't add or remove the recording backup web page by
    /// user action, only by server instance start/stop. Hence Program Center
    /// will not be restarted during a session. Use this and also a flag in
    /// plugin config to determine if
    ///  the web page can be added first time.
    /// </summary>
    /// <returns>True if web page already added. Otherwise false</returns>
    /// <exception cref="HttpRequestException"/>
    /// <exception cref="FormatException"/>
    public async Task<bool> RecordingBackupWebPageExistsAsync(CancellationToken ct)
    {
        // StartIndex 0 with int.MaxValue elements asks for the whole list in one page, so the
        // existence check never misses an entry beyond a partial page.
        var webPageRange = new Range()
        {
            RangeData = new RangeData
            {
                StartIndex = 0,
                NumberOfElements = int.MaxValue
            }
        };

        try
        {
            var response = await HttpClientFactory.PostAsync<WebPages, Range>(StringConstants.WebPageFacade +
                "GetWebPageList", webPageRange, ct);

            // A null body is treated as malformed rather than as "not found", so callers never add
            // a duplicate page on a missing response.
            var webPages = response ?? throw new FormatException("No body found in response");
            // Keys are compared as strings, so the page id is converted with ToString before
            // matching; an empty WebPageData list yields false.
            return webPages.WebPageData.Any(w => w.Key == StringConstants.RecordingReplicatorPageId.ToString());
        }
        catch (JsonException)
        {
            // Deserialization failures are rethrown as FormatException so callers handle only the
            // two documented exception types.
            throw new FormatException("Could not deserialize web pages");
        }
    }

    /// <summary>
    /// Add a web page
    /// </summary>
    /// <exception cref="HttpRequestException"/>
    /// <exception cref="FormatException"/>
    public async Task<bool> PostAddWebPageAsync(AddWebPageRequest webPage, CancellationToken ct)
    {
        // The server's boolean answer is returned unchanged; HTTP failures propagate as
        // HttpRequestException.
        return await HttpClientFactory.PostAsync<bool, AddWebPageRequest>(
            StringConstants.WebPageFacade + "AddWebPage", webPage, ct);
    }

    /// <summary>
    /// Remove a web page
    /// </summary>
    /// <exception cref="HttpRequestException"/>
    /// <exception cref="FormatException"/>
    public async Task<bool> PostRemoveWebPageAsync(WebPageData data, CancellationToken ct)
    {
        var webPage = new RemoveWebPageRequest()
        {
            RemoveWebPageData = new RemoveWebPageData()
            {
                WebPageId = new WebPageId()
                {
                    Id = data.WebPageId.Id ?? ""
                }
            }
        };

        return await HttpClientFactory.PostAsync<bool, RemoveWebPageRequest>(
            StringConstants.WebPageFacade + "RemoveWebPage", webPage, ct);
    }
}
