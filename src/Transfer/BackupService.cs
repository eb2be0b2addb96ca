/*
 * Runs one backup pass. It records whether the in-car component is installed, loads the first
 * configuration and picks the selected cameras. It then confirms that the destination can be
 * authenticated, synchronizes event categories, backs up recordings and then bookmarks, and
 * publishes the last-synced text. The pass returns early without backing anything up when there is
 * no configuration, when no camera is selected, or when all five authentication attempts fail.
 */
using System.Globalization;
using System.Threading;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Camera;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.DataSynchronization;

namespace Landanix.Plugin.Transfer;

public class BackupService : GenericServiceBase<BackupService>, IBackupService
{
    private const int NumberOfTimesToRetryConnection = 5;

    private readonly IBackupRecordingService backupRecordingService;
    private readonly IConfigurationService configurationService;
    private readonly IApplicationConfigService applicationConfigService;
    private readonly IExportAuthenticationService authenticationService;
    private readonly ICameraService cameraService;
    private readonly IBackupStateAndEventService backupStateAndEventHandler;
    private readonly ISynchronizationService synchronizationService;
    private readonly IBackupBookmarkService backupBookmarkService;

    /// <summary>
    /// Holds the configuration loaded by the most recent StartBackupAsync call.
    /// </summary>
    private Config? config;

    public BackupService(ILogger<BackupService> logger,
        IApplicationConfigService applicationConfigService,
        IBackupRecordingService backupRecordingService,
        IConfigurationService configurationService,
        IExportAuthenticationService authenticationService,
        ICameraService cameraService,
        IBackupStateAndEventService backupStateAndEventHandler,
        IEventCategorySynchronizationService synchronizationService,
        IBackupBookmarkService backupBookmarkService) : base(logger)
    {
        this.backupRecordingService = backupRecordingService;
        this.configurationService = configurationService;
        this.applicationConfigService = applicationConfigService;
        this.authenticationService = authenticationService;
        this.cameraService = cameraService;
        this.backupStateAndEventHandler = backupStateAndEventHandler;
        this.synchronizationService = synchronizationService;
        this.backupBookmarkService = backupBookmarkService;
    }

    public async Task StartBackupAsync(CancellationToken ct)
    {
        GC.Collect();

        await configurationService.SetInCarComponentInstalledAsync();
        config = await applicationConfigService.GetFirstConfigAsync();
        if (config == null)
        {
            LogWarning("Configuration is null");
            return;
        }

        var cameras = await cameraService.GetCamerasAsync();
        var selectedCameras = cameras.FindAll(c => c.Selected);
        if (selectedCameras.IsEmpty())
        {
            LogWarning("No virtual cameras was created. Backup is canceled.");
            return;
        }

        // If authentication keeps failing, this can block for four two-minute delays, about eight
        // minutes, before the pass is abandoned.
        var connected = await CheckDestinationConnectionAsync(ct);
        if (!connected) return;
        // Set before BackupRecordingsAsync, which reads this flag for every recording it sends.
        backupRecordingService.InCarComponentInstalled = config.InCarComponentInstalled;
        await synchronizationService.SynchronizeAsync(ct);
        await backupRecordingService.BackupRecordingsAsync(selectedCameras, ct);
        await backupBookmarkService.BackupBookmarksAsync(selectedCameras, ct);
        await SetLastSyncedTextAsync();
    }

    /// <summary>
    /// Trace: attempt 1 fails, so progress is reported and the loop waits two minutes; attempts 2
    /// to 4 do the same; if attempt 5 fails, it returns false with no further delay. A success on
    /// any attempt breaks out and returns true. Cancelling during the delay throws to the caller.
    /// </summary>
    private async Task<bool> CheckDestinationConnectionAsync(CancellationToken ct)
    {
        for (var retriedTimes = 1; retriedTimes <= NumberOfTimesToRetryConnection; retriedTimes++)
        {
            var authenticated = await authenticationService.AuthenticateAsync(ct);
            if (authenticated)
            {
                break;
            }

            if (retriedTimes == NumberOfTimesToRetryConnection)
            {
                LogWarning($"Could not connect to destination after {NumberOfTimesToRetryConnection} retries. " +
                           "Terminating");
                return false;
            }

            var progress = string.Format(CultureInfo.InvariantCulture, StringConstants.Progress, 2, retriedTimes,
                NumberOfTimesToRetryConnection);
            LogWarning(progress);
            backupStateAndEventHandler.ProgressHasOccured(progress);
            await Task.Delay(TimeSpan.FromMinutes(2), ct);
        }

        return true;
    }

    /// <summary>
    /// Chooses the camera with the latest PreviousBackupTime among all cameras, not only the
    /// selected ones; when the list is null or empty, LastSynced keeps its previous value.
    /// </summary>
    private async Task SetLastSyncedTextAsync()
    {
        var cameras = await cameraService.GetCamerasAsync();
        var camera = cameras?.MaxBy(s => s.PreviousBackupTime);
        if (camera != null)
        {
            backupStateAndEventHandler.LastSynced = await backupRecordingService.GetLastBackupTimeAsync(camera);
        }
    }
}
