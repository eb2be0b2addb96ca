// Stand-in for the maker's Axis.Acs.ServiceApi library (not served by any registry): the members the
// plug-in calls, written from its callers. Requests really travel over NATS (NATS.Net) as JSON; the
// subject of a request is "<channel>.<request type>" (Subjects.For), which the ACS stand-in answers.
using System.Collections.Concurrent;
using System.Text.Json;
using Axis.Acs.ServiceApi.AsyncApi.Client;
using Axis.Acs.ServiceApi.NatsCommunication.Connection;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;

namespace Axis.Acs.ServiceApi.NatsCommunication.Connection
{
    /// <summary>
    /// Where the ACS server's NATS broker is; the program that uses the library supplies it.
    /// </summary>
    public interface INatsConnectionSettingsProvider
    {
        string Url { get; }
    }
}

namespace Axis.Acs.ServiceApi.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAcsServiceApi(this IServiceCollection services) =>
            services.AddSingleton<IClientFactory, NatsClientFactory>();
    }
}

namespace Axis.Acs.ServiceApi.AsyncApi.Client
{
    public interface IClientFactory
    {
        IUserClient CreateUserClient(string componentId, string name);
    }

    public interface IUserClient
    {
        IRequester<TRequest, TReply> GetRequester<TChannel, TRequest, TReply>();
    }

    public interface IRequester<in TRequest, TReply>
    {
        Task<TReply> RequestAsync(TRequest request, CancellationToken ct);
    }

    public static class Subjects
    {
        public static string For<TChannel, TRequest>() => $"{typeof(TChannel).Name}.{typeof(TRequest).Name}";
    }

    /// <summary>
    /// One NATS connection for the process, opened on the first request.
    /// </summary>
    public sealed class NatsClientFactory(INatsConnectionSettingsProvider settingsProvider) : IClientFactory, IAsyncDisposable
    {
        private readonly Lazy<NatsConnection> connection = new(() => new NatsConnection(new NatsOpts { Url = settingsProvider.Url }));

        public IUserClient CreateUserClient(string componentId, string name) => new UserClient(connection.Value);

        public ValueTask DisposeAsync() => connection.IsValueCreated ? connection.Value.DisposeAsync() : ValueTask.CompletedTask;

        private sealed class UserClient(NatsConnection connection) : IUserClient
        {
            public IRequester<TRequest, TReply> GetRequester<TChannel, TRequest, TReply>() =>
                new Requester<TRequest, TReply>(connection, Subjects.For<TChannel, TRequest>());
        }

        private sealed class Requester<TRequest, TReply>(NatsConnection connection, string subject) : IRequester<TRequest, TReply>
        {
            public async Task<TReply> RequestAsync(TRequest request, CancellationToken ct)
            {
                var reply = await connection.RequestAsync<byte[], byte[]>(subject, JsonSerializer.SerializeToUtf8Bytes(request), cancellationToken: ct);
                reply.EnsureSuccess();
                return reply.Data is { Length: > 0 } data ? JsonSerializer.Deserialize<TReply>(data) : default;
            }
        }
    }
}

namespace Axis.Acs.ServiceApi.Services.AcsServer
{
    /// <summary>
    /// StatusCode 0 is success.
    /// </summary>
    public class ReplyStatus
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
    }
}
