/*
 * Tests that event category synchronization makes the local server's categories match the
 * destination's list, and that nothing changes when either list cannot be fetched. The local side
 * is LocalCategories, which answers the ACS requests from an in-memory list. The destination is an
 * HttpDouble that answers every GET with Remote. The container is wired by hand with only the
 * registrations the synchronization service needs.
 */
using Axis.Acs.ServiceApi.AsyncApi.Client;
using Axis.Acs.ServiceApi.Services.AcsServer;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.CreateEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.DeleteEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.GetEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.UpdateEventCategoryRequest.V1;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.DataSynchronization;
using Landanix.Plugin.EventCategories;
using Microsoft.Extensions.DependencyInjection;

namespace Landanix.Plugin.Tests;

public class EventCategorySynchronizationTests
{
    /// <summary>
    /// The four ids cover each case: unchanged, changed, present only locally, and present only at
    /// the destination.
    /// </summary>
    private static readonly Guid Same = Guid.NewGuid(), Changed = Guid.NewGuid(), LocalOnly = Guid.NewGuid(), RemoteOnly = Guid.NewGuid();

    /// <summary>
    /// The local server's categories, answered as the ACS server answers its requests.
    /// </summary>
    private sealed class LocalCategories : IClientFactory, IUserClient
    {
        /// <summary>
        /// Same already matches the destination; Changed differs in name, color and keep time;
        /// LocalOnly has no destination counterpart.
        /// </summary>
        public List<EventCategory> Categories { get; } =
        [
            new() { EventCategoryId = Same, Name = "same", Color = "red", KeepTime = 7 },
            new() { EventCategoryId = Changed, Name = "old", Color = "red", KeepTime = 7 },
            new() { EventCategoryId = LocalOnly, Name = "local", Color = "red" },
        ];

        /// <summary>
        /// When set, the get request answers with a non-zero status code instead of the list.
        /// </summary>
        public bool Fails { get; set; }

        /// <summary>
        /// Returns itself as the user client, so every requester reads and writes the same list.
        /// </summary>
        public IUserClient CreateUserClient(string componentId, string name) => this;

        public IRequester<TRequest, TReply> GetRequester<TChannel, TRequest, TReply>() => new Requester<TRequest, TReply>(this);

        /// <summary>
        /// Dispatches on the request type; create, update and delete change Categories in place,
        /// and any other request throws.
        /// </summary>
        private object Handle(object request)
        {
            var ok = new ReplyStatus();
            switch (request)
            {
                case GetEventCategoriesRequestV1:
                    // Replies with a copy of the list, so later changes do not alter a reply
                    // already handed out.
                    return Fails ? new GetEventCategoriesReplyV1 { ReplyStatus = new ReplyStatus { StatusCode = 1 } } : new GetEventCategoriesReplyV1 { EventCategories = Categories.ToList() };
                case CreateEventCategoryRequestV1 create:
                    // The create request itself is stored as the new category.
                    Categories.Add(create);
                    return new CreateEventCategoryReplyV1 { ReplyStatus = ok };
                case UpdateEventCategoryRequestV1 update:
                    // Replaces the entry with the same id at its position; an unknown id gives -1
                    // from FindIndex, and the indexer then throws.
                    Categories[Categories.FindIndex(c => c.EventCategoryId == update.EventCategoryId)] = update;
                    return new UpdateEventCategoryReplyV1 { ReplyStatus = ok };
                case DeleteEventCategoryRequestV1 delete:
                    Categories.RemoveAll(c => c.EventCategoryId == delete.EventCategoryId);
                    return new DeleteEventCategoryReplyV1 { ReplyStatus = ok };
            }

            throw new NotSupportedException();
        }

        private sealed class Requester<TRequest, TReply>(LocalCategories local) : IRequester<TRequest, TReply>
        {
            /// <summary>
            /// Casts the handler's reply to the reply type; a mismatch throws InvalidCastException.
            /// </summary>
            public Task<TReply> RequestAsync(TRequest request, CancellationToken ct) => Task.FromResult((TReply)local.Handle(request));
        }
    }

    /// <summary>
    /// The destination's list: Same unchanged, Changed with a new name, color and keep time, and
    /// RemoteOnly, which is missing locally.
    /// </summary>
    private static readonly RemoteEventCategory[] Remote =
    [
        new() { Id = Same.ToString(), Name = "same", Color = "red", KeepTimeInDays = 7 },
        new() { Id = Changed.ToString(), Name = "new", Color = "blue", KeepTimeInDays = 30 },
        new() { Id = RemoteOnly.ToString(), Name = "remote", Color = "green" },
    ];

    private static (IEventCategorySynchronizationService, LocalCategories, HttpDouble) Create()
    {
        var local = new LocalCategories();
        // Every GET, whatever its URL, is answered with the destination's list.
        var destination = new HttpDouble { Answer = _ => Remote };
        // The configuration carries an authentication token, and EmptyRegistry supplies no
        // registry values.
        var services = new ServiceCollection().AddLogging()
            .AddSingleton(new Configuration.Configuration(new EmptyRegistry()) { AuthenticationToken = "token" })
            .AddSingleton<IHttpClientFactory>(destination)
            .AddSingleton<IClientFactory>(local)
            .AddTransient<IEventCategoryService, EventCategoryService>()
            .AddTransient<IEventCategorySynchronizationService, EventCategorySynchronizationService>()
            .BuildServiceProvider();
        return (services.GetRequiredService<IEventCategorySynchronizationService>(), local, destination);
    }

    [Fact]
    public async Task LocalCategoriesBecomeTheDestinations()
    {
        var (synchronization, local, _) = Create();

        Assert.True(await synchronization.SynchronizeAsync(CancellationToken.None));

        // Both sides are mapped to plain EventCategory values with the same four fields, so the
        // request objects stored locally compare like the destination's entries. KeepTimeInDays
        // maps to KeepTime. After the run, LocalOnly must be gone and RemoteOnly present.
        Assert.Equivalent(
            Remote.Select(r => new EventCategory { EventCategoryId = Guid.Parse(r.Id), Name = r.Name, Color = r.Color, KeepTime = r.KeepTimeInDays }),
            local.Categories.Select(c => new EventCategory { EventCategoryId = c.EventCategoryId, Name = c.Name, Color = c.Color, KeepTime = c.KeepTime }));
    }

    [Fact]
    public async Task AFailedFetchOfEitherListChangesNothing()
    {
        var (synchronization, local, destination) = Create();
        var before = local.Categories.ToList();

        // A null answer makes the destination fetch get a 500 response.
        destination.Answer = _ => null;
        Assert.False(await synchronization.SynchronizeAsync(CancellationToken.None));
        destination.Answer = _ => Remote;
        // With the destination answering again, the local fetch fails instead.
        local.Fails = true;
        Assert.False(await synchronization.SynchronizeAsync(CancellationToken.None));

        // The list is compared element by element with the saved copy, so neither failed run
        // added, replaced or removed a category.
        Assert.Equal(before, local.Categories);
    }
}
