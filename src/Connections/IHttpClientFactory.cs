/*
 * Declares HTTP helpers: typed POST and GET calls that return a deserialised response, a POST that
 * reports a bool, raw POST and GET calls with custom headers, a byte-stream download, and
 * conversion of an object to StringContent. CameraService uses the typed POST to read the camera
 * list.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Events.Model;

namespace Landanix.Plugin.Connections
{
    /// <summary>
    /// Shares its name with System.Net.Http.IHttpClientFactory. The project file aliases the name to
    /// this one for every file (a global using).
    /// </summary>
    public interface IHttpClientFactory
    {
        Task<TResponse> PostAsync<TResponse, TRequest>(string apiPath, TRequest request, CancellationToken ct);

        Task<bool> PostAsync<TRequest>(string apiPath, TRequest request, CancellationToken ct);

        /// <summary>
        /// The media type defaults to Matroska video when the caller leaves it out.
        /// </summary>
        Task<HttpResponseMessage> PostAsync(string apiPath, HttpContent httpContent, Dictionary<string, string> headers, CancellationToken ct, string mediaType = "video/x-matroska");

        Task<TResponse> GetAsync<TResponse>(string url, CancellationToken ct);

        Task<TResponse> SendAsync<TResponse, TRequest>(string apiPath, TRequest request, CancellationToken ct);

        Task<HttpResponseMessage> GetAsync(string url, string remoteServerUri, Dictionary<string, string> headers, CancellationToken ct);

        Task<HttpContent> GetByteStreamAsync(string url);

        StringContent GetStringContentData<T>(T obj);
    }
}
