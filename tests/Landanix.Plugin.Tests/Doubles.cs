/*
 * Hand-written doubles for the registry and the HTTP client factory. Tests register them where no
 * real registry or destination should be reached.
 */
using System.Net;
using System.Text.Json;
using Landanix.Plugin.Configuration;

namespace Landanix.Plugin.Tests;

/// <summary>
/// A registry with no ACS server values.
/// </summary>
internal sealed class EmptyRegistry : IRegistryService
{
    /// <summary>
    /// Every registry lookup returns null, and the in-car component is reported as not installed.
    /// </summary>
    public string GetAcsServerValue(string name) => null;
    public bool IsInCarComponentInstalled() => false;
}

/// <summary>
/// The HTTP edge: each GET is answered by Answer (null gives 500 from the destination), each JSON
/// post is kept in Posts and succeeds.
/// </summary>
internal sealed class HttpDouble : IHttpClientFactory
{
    /// <summary>
    /// Called with the requested URL; by default it answers null to everything.
    /// </summary>
    public Func<string, object> Answer { get; set; } = _ => null;

    public List<(string Path, object Body)> Posts { get; } = [];

    /// <summary>
    /// The answer goes through JSON and back, so an anonymous object or an array of another type is
    /// read as TResponse by its property names.
    /// </summary>
    public Task<TResponse> GetAsync<TResponse>(string url, CancellationToken ct) =>
        Task.FromResult(JsonSerializer.Deserialize<TResponse>(JsonSerializer.Serialize(Answer(url))));

    public Task<bool> PostAsync<TRequest>(string apiPath, TRequest request, CancellationToken ct)
    {
        // The lock keeps posts from concurrent tasks from corrupting the list.
        lock (Posts) Posts.Add((apiPath, request));
        return Task.FromResult(true);
    }

    /// <summary>
    /// A null answer becomes a 500 response, which is how a test makes a fetch fail.
    /// </summary>
    public Task<HttpResponseMessage> GetAsync(string url, string remoteServerUri, Dictionary<string, string> headers, CancellationToken ct) =>
        Task.FromResult(Answer(url) is { } body
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(body)) }
            : new HttpResponseMessage(HttpStatusCode.InternalServerError));

    /// <summary>
    /// The remaining members throw NotSupportedException, so a test fails as soon as the code under
    /// test reaches them.
    /// </summary>
    public Task<TResponse> PostAsync<TResponse, TRequest>(string apiPath, TRequest request, CancellationToken ct) => throw new NotSupportedException();
    public Task<HttpResponseMessage> PostAsync(string apiPath, HttpContent httpContent, Dictionary<string, string> headers, CancellationToken ct, string mediaType = "video/x-matroska") => throw new NotSupportedException();
    public Task<TResponse> SendAsync<TResponse, TRequest>(string apiPath, TRequest request, CancellationToken ct) => throw new NotSupportedException();
    public Task<HttpContent> GetByteStreamAsync(string url) => throw new NotSupportedException();
    public StringContent GetStringContentData<T>(T obj) => throw new NotSupportedException();
}
