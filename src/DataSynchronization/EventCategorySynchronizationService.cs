/*
 * Makes the local event categories match the remote server's list in one pass. It fetches the
 * remote list, then the local list, and matches them by id. Local entries whose name, color or
 * keep time differ are updated, local entries missing from the remote list are deleted, and remote
 * ids left unmatched are created locally. A failure on a single item is logged and folded into the
 * result without stopping the pass, while an exception ends the pass and reports false.
 */
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.DataSynchronization
{
    /// <summary>
    /// Service to synchronize event-categories with the remote server.
    /// </summary>
    /// <remarks>
    /// Fetches both remote and local event-categories, removes and / or 
    /// updates in database as best effort.
    /// </remarks>
    public class EventCategorySynchronizationService : GenericServiceBase<EventCategorySynchronizationService>, 
                                                       IEventCategorySynchronizationService,
                                                       ISynchronizationService
    {
        private readonly EventCategories.IEventCategoryService eventCategoryService;

        public EventCategorySynchronizationService(EventCategories.IEventCategoryService eventCategoryService,
                                                   ILogger<EventCategorySynchronizationService> logger)
            : base(logger)
        {
            this.eventCategoryService = eventCategoryService;
        }

        /// <summary>
        /// Synchronizes event-categories with the remote server.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Returns True/False on synchronization success/fail.</returns>
        public async Task<bool> SynchronizeAsync(CancellationToken ct)
        {
            try
            {
                var remoteCategories = await eventCategoryService.GetRemoteEventCategoriesAsync(ct);
                // The remote list is fetched first, so if that fails nothing local is read or
                // changed.
                if (remoteCategories is null)
                {
                    LogError("Failed to retrieve remote event categories when synchronizing");
                    return false;
                }

                var localCategories = await eventCategoryService.GetEventCategoriesAsync(ct);
                if (localCategories is null)
                {
                    LogError("Failed to retrieve local event categories when synchronizing");
                    return false;
                }

                // The dictionary is keyed by the remote id string. ToDictionary throws on a
                // duplicate remote id, and that exception goes to the catch filter below.
                var remoteCategoryDict = remoteCategories.ToDictionary(rc => rc.Id);
                var isSynchronized = true;

                foreach (var localCategory in localCategories)
                {
                    // Local ids are Guid? values turned into strings, so a remote id only matches
                    // in Guid's default lowercase, hyphenated form. A null local id becomes "" and
                    // falls to the delete branch, which then reports failure.
                    if(remoteCategoryDict.TryGetValue(localCategory.EventCategoryId.ToString(), out var remoteCategory))
                    {
                        // &= does not short-circuit, so every category is still processed after an
                        // earlier failure. Matched ids are removed, which leaves the dictionary
                        // holding only remote categories that have no local copy.
                        isSynchronized &= await UpdateLocalCategoryAsync(localCategory, remoteCategory, ct);
                        remoteCategoryDict.Remove(localCategory.EventCategoryId.ToString());
                    }
                    else
                    {
                        isSynchronized &= await DeleteLocalCategoryAsync(localCategory, ct);
                    }

                }

                // Example: remote {A, B} and local {B, C} give an update check for B, a delete of
                // C and a create of A.
                foreach (var remaining in remoteCategoryDict.Values)
                {
                    isSynchronized &= await CreateLocalCategoryAsync(remaining, ct);
                }

                LogInformation($"Event category synchronization completed. Success: {isSynchronized}");
                return isSynchronized;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                LogError("Event category synchronization failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when nothing differs, so unchanged categories count as synchronized without
        /// any call. Guid.Parse throws FormatException for a remote id that is not a GUID, and that
        /// ends the whole pass in the catch.
        /// </summary>
        private async Task<bool> UpdateLocalCategoryAsync(EventCategory localEventCategory, RemoteEventCategory remoteEventCategory, CancellationToken ct)
        {
            if (RequiresUpdate(localEventCategory, remoteEventCategory))
            {
                var eventCategoryId = Guid.Parse(remoteEventCategory.Id);
                bool isSuccessful = await eventCategoryService.UpdateEventCategoryAsync(eventCategoryId, 
                                                                                        remoteEventCategory.Name, 
                                                                                        remoteEventCategory.Color, 
                                                                                        remoteEventCategory.KeepTimeInDays, 
                                                                                        ct);
                if (!isSuccessful)
                {
                    LogError($"Failed to update event category: {remoteEventCategory.Name} (ID: {remoteEventCategory.Id})");
                    return false;
                }
                LogInformation($"Updated event category: {remoteEventCategory.Name} (ID: {remoteEventCategory.Id})");
            }
            return true;
        }

        private async Task<bool> DeleteLocalCategoryAsync(EventCategory localEventCategory, CancellationToken ct)
        {
            // A local category without an id cannot be deleted, so it is logged and counted as a
            // failure.
            var isSuccessful = localEventCategory.EventCategoryId.HasValue;
            if(isSuccessful)
            {
                isSuccessful = await eventCategoryService.DeleteEventCategoryAsync(localEventCategory.EventCategoryId!.Value,
                                                                                   ct);
            }
            if (isSuccessful)
            {
                LogInformation($"Deleted event category: {localEventCategory.Name} (ID: {localEventCategory.EventCategoryId})");
                return true;
            }
            else
            {
                LogError($"Failed to delete event category: {localEventCategory.Name} (ID: {localEventCategory.EventCategoryId})");
            }
            return false;
        }

        /// <summary>
        /// Returns the service result without logging here. A remote id that is not a GUID throws
        /// from Guid.Parse.
        /// </summary>
        private async Task<bool> CreateLocalCategoryAsync(RemoteEventCategory remoteEventCategory, CancellationToken ct)
        {
            var eventCategoryId = Guid.Parse(remoteEventCategory.Id);
            return await eventCategoryService.CreateEventCategoryAsync(eventCategoryId, 
                                                                       remoteEventCategory.Name, 
                                                                       remoteEventCategory.Color, 
                                                                       remoteEventCategory.KeepTimeInDays, 
                                                                       ct);
        }

        /// <summary>
        /// KeepTime is compared directly with KeepTimeInDays, so both are taken to be in the same
        /// unit. Any one differing field triggers an update that sends all the remote values.
        /// </summary>
        private static bool RequiresUpdate(EventCategory localEventCategory, RemoteEventCategory remoteEventCategory)
        {
            return localEventCategory.Name != remoteEventCategory.Name ||
                   localEventCategory.KeepTime != remoteEventCategory.KeepTimeInDays ||
                   localEventCategory.Color != remoteEventCategory.Color;
        }
    }
}
