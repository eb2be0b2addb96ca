/*
 * Entry point for synchronizing with the remote server. It delegates only to the event-category
 * synchronization and adds a warning when that reports failure.
 */
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;

namespace Landanix.Plugin.DataSynchronization
{
    public class SynchronizationService : GenericServiceBase<SynchronizationService>, ISynchronizationService
    {
        private readonly IEventCategorySynchronizationService eventCategorySynchronizationService;

        public SynchronizationService(IEventCategorySynchronizationService eventCategorySynchronizationService, ILogger<SynchronizationService> logger) : base(logger)
        {
            this.eventCategorySynchronizationService = eventCategorySynchronizationService;
        }

        /// <summary>
        /// Synchronize data to remote server.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Returns True/False on sync success/fail.</returns>
        public async Task<bool> SynchronizeAsync(CancellationToken ct = default)
        {
            // The token defaults to none, so callers may leave it out. The event-category result
            // is returned unchanged.
            var success = await eventCategorySynchronizationService.SynchronizeAsync(ct);

            if (!success)
            {
                LogWarning("Data synchronization against remote server failed.");
            }

            return success;
        }
    }
}
