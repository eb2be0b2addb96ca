/*
 * Declares event-category management. Categories can be listed, and created, updated or deleted by
 * Guid with a name, a color and an optional keep time. A separate call lists remote categories as
 * their own type. Every call takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Repositories;

namespace Landanix.Plugin.EventCategories;

public interface IEventCategoryService
{
    Task<IReadOnlyList<EventCategory>> GetEventCategoriesAsync(CancellationToken ct);

    /// <summary>
    /// A null keepTime means no keep time is supplied.
    /// </summary>
    Task<bool> CreateEventCategoryAsync(Guid eventCategoryId, string name, string color, int? keepTime, CancellationToken ct);
    Task<bool> UpdateEventCategoryAsync(Guid eventCategoryId, string name, string color, int? keepTime, CancellationToken ct);
    Task<bool> DeleteEventCategoryAsync(Guid eventCategoryId, CancellationToken ct);

    Task<IReadOnlyList<RemoteEventCategory>> GetRemoteEventCategoriesAsync(CancellationToken ct);
}
