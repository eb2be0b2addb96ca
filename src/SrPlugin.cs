/*
 * Runs the plugin's one-time startup as a hosted service, then keeps a long-polling connection to
 * ACS alive until the host stops it. The stored Config is loaded or created first. Prerequisites
 * are then checked in order: certificates, an answering ACS address, the settings web page, an
 * event session token and server values. A failure there throws and ends the process through the
 * outer handler. After that it reads the server name, language, telemetry settings, export
 * authentication, schedules and cameras into the shared Configuration and signals readiness, while
 * each ValidConfigurationSetEvent from the config service starts a synchronization run.
 */
using System.Configuration;
using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Camera;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.DataSynchronization;
using Landanix.Plugin.Events;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Properties;
using Landanix.Plugin.Scheduler;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;
using Landanix.Plugin.WebPage;

namespace Landanix.Plugin;

/// <summary>
/// Hosted service that performs the whole startup sequence once. Any exception inside the main try
/// block, unless the service is being stopped, is reported and then terminates the entire process
/// with exit code 1, not just this service.
/// </summary>
public class SrPlugin : BackgroundService
{
    /// <summary>
    /// Retry ceiling for the event session token. The loop runs from 0 to this value inclusive, so
    /// 5 gives six attempts with five two-minute pauses between them.
    /// </summary>
    private const int NumberOfRetries = 5;

    private readonly Configuration.Configuration configuration;
    private readonly ILogger logger;
    private readonly TelemetryData telemetryData;
    private readonly IComponentReadyService componentReadyService;
    private readonly IScheduleService scheduleService;
    private readonly IEventService eventService;
    private readonly ILogService logService;
    private readonly ICameraService cameraService;
    private readonly ILongPollingService longPollingService;
    private readonly ITelemetryService telemetryService;
    private readonly IExportAuthenticationService exportAuthenticationService;
    private readonly ISynchronizationService synchronizationService;
    private readonly IConfigurationService configurationService;
    private readonly ICertificateService certificateService;
    private readonly IApplicationConfigService applicationConfigService;
    private readonly IWebPageService webPageService;
    /// <summary>
    /// Pause between full passes over the certificate's IP addresses while ACS does not answer.
    /// </summary>
    private readonly TimeSpan timeToWaitUntilReconnectToAcs = TimeSpan.FromSeconds(30);

    public SrPlugin(
        Configuration.Configuration configuration,
        ILogger<SrPlugin> logger,
        TelemetryData telemetryData,
        IComponentReadyService componentReadyService,
        IScheduleService scheduleService,
        IEventService eventService,
        ILogService logService,
        ICameraService cameraService,
        IConfigurationService configurationService,
        ICertificateService certificateService,
        IApplicationConfigService applicationConfigService,
        IWebPageService webPageService,
        ITelemetryService telemetryService,
        ILongPollingService longPollingService,
        IExportAuthenticationService exportAuthenticationService,
        ISynchronizationService synchronizationService)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.telemetryData = telemetryData;
        this.componentReadyService = componentReadyService;
        this.scheduleService = scheduleService;
        this.eventService = eventService;
        this.logService = logService;
        this.configurationService = configurationService;
        this.certificateService = certificateService;
        this.applicationConfigService = applicationConfigService;
        this.webPageService = webPageService;
        this.telemetryService = telemetryService;
        this.cameraService = cameraService;
        this.longPollingService = longPollingService;
        this.exportAuthenticationService = exportAuthenticationService;
        this.synchronizationService = synchronizationService;

        // Subscribed in the constructor rather than in ExecuteAsync, so a synchronization can be
        // triggered as soon as the service exists; Dispose removes the handler again.
        applicationConfigService.ValidConfigurationSetEvent += OnValidConfigurationSet;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Runs before the try block, so a database failure here leaves ExecuteAsync directly
        // instead of reaching the handler that reports to telemetry and exits.
        await EstablishConfigAsync();
        try
        {
            // Every wait inside uses CancellationToken.None, so a stop request during this step is
            // only seen after it returns.
            var configurationIsValid = await ConfigurePrerequisitesAsync();

            if (!configurationIsValid)
            {
                // Reported by the outer catch, which then ends the process with exit code 1.
                throw new ConfigurationErrorsException("Prerequisites failed");
            }

            configuration.CameraPrefix = await configurationService.GetServerNameAsync(ct);

            // Second check of the settings page, this time cancellable; its boolean result is not
            // used here.
            await EstablishWebPageAsync(ct);

            // Sets the localization culture and replaces Config.AuthHeaderValue with its decrypted
            // form, so every step after this one sees the decrypted value.
            await VerifyConfigurationAndSetupLanguageAsync(ct);

            await telemetryService.UpdateTelemetryConfigAsync(ct);

            await exportAuthenticationService.AuthenticateAsync(ct);

            // A null schedule list is replaced with an empty one, so AllSchedules is never null
            // once startup passes this point.
            configuration.AllSchedules = await scheduleService.GetScheduleListAsync(ct) ?? new ScheduleList();

            await cameraService.UpdateExistingCamerasListAsync(ct);

            // Signalled only after every setup step above has completed without throwing.
            componentReadyService.SetReady();

            // Each pass restarts long polling. A non-fatal error waits for ACS to answer again and
            // then loops, while cancellation leaves through the rethrow below.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await longPollingService.StartInBackgroundAsync(ct);
                }
                catch (TaskCanceledException)
                {
                    logger.LogInformation("Service is being stopped from Service Manager in Windows or ACS.");
                    // The rethrow ends the service as cancelled; the outer catch lets a stop pass.
                    throw;
                }
                catch (Exception e) when (e.IsNotFatal())
                {
                    // The error is logged and added to telemetry but does not stop the service.
                    logger.LogWarning(e, $"Lost connection to ACS with error: {e}");
                    telemetryData.AddOrUpdateTelemetryErrors(e.Message, e.StackTrace);
                    // Polling starts again once ACS answers.
                    await WaitForAcsToBeRunningAndSetIpAddressAsync(ct);
                }
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // Only failures outside a stop get here. When the stop token is set, the filter is
            // false and the exception propagates, so a normal shutdown is not reported as an
            // error.
            await ExceptionHelper.HandleExceptionAsync(e, logger,
                telemetryService, telemetryData, e.Message);
            Environment.Exit(1);
        }
    }

    private async Task<bool> ConfigurePrerequisitesAsync()
    {
        logger.LogDebug("Checking if configuration prerequisites are valid");

        // Only a warning; startup continues with the proxy variables in place.
        if (configurationService.ProxyEnvironmentVariablesIsSet())
        {
            logger.LogWarning("Environment variables HTTP_PROXY or HTTPS_PROXY is set. This can cause error in plugin.");
        }

        // The server certificate is needed first because its IP addresses are the candidates tried
        // in WaitForAcsToBeRunningAndSetIpAddressAsync.
        if (!certificateService.TryGetServerCertificate())
        {
            logger.LogError("No valid server certificate found in " + configuration.ExternalApiPublicCertificatePath + ".");
            return false;
        }

        // The destination certificate is required only when the config holds an HttpsCertificate
        // value; with a null or empty value this check is skipped.
        if (!string.IsNullOrEmpty(configuration.Config.HttpsCertificate) &&
            !certificateService.TryGetDestinationCertificate())
        {
            logger.LogError("No valid destination certificate was imported from database.");
            return false;
        }

        // Passes CancellationToken.None, so this waits in 30-second rounds for as long as ACS
        // stays unreachable.
        await WaitForAcsToBeRunningAndSetIpAddressAsync(CancellationToken.None);

        var webPageResult = await EstablishWebPageAsync(CancellationToken.None);
        if(!webPageResult)
        {
            logger.LogError("Failed to verify if settings page was added to ACS.");
            return false;
        }

        // Can take about ten minutes in the worst case: six attempts with two-minute pauses
        // between them.
        var eventSessionTokenFound = await GetLocalEventSessionTokenAsync();
        if (!eventSessionTokenFound)
        {
            logger.LogError("Failed to get event session token id from ACS.");
            return false;
        }

        if (!configurationService.ValidateServerConfiguration())
        {
            logger.LogError("Required ACS server values not found in registry.");
            return false;
        }

        logger.LogInformation("All configuration prerequisites found to be valid");
        return true;
    }

    private async Task VerifyConfigurationAndSetupLanguageAsync(CancellationToken ct)
    {
        // A null language from ACS is folded into the empty case, which then falls back to the
        // default language.
        var serverLanguage = await configurationService.GetServerLanguageAsync(ct) ?? String.Empty;
        if (string.IsNullOrEmpty(serverLanguage))
        {
            logger.LogWarning("Server language is empty from ACS. Will default to english language.");
            serverLanguage = StringConstants.DefaultLanguage;
        }

        // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unknown name, and that
        // exception reaches the outer handler in ExecuteAsync.
        Localization.Culture = CultureInfo.GetCultureInfo(serverLanguage);

        // A null AuthHeaderValue means no configuration file has been added yet. That case is
        // posted to the event log as both the current-culture text and the default-language text,
        // while any other decryption failure is only logged.
        if (!StringEncryption.TryDecrypt(configuration.Config.AuthHeaderValue, out var decryptedApiKey))
        {
            if (configuration.Config.AuthHeaderValue == null)
            {
                logger.LogWarning("No configuration file added");
                await logService.PostEventLogAsync(Localization.ConfigurationFileMissing,
                    Localization.ResourceManager.GetString("ConfigurationFileMissing", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)),
                    ct);
            }
            else
            {
                logger.LogWarning("Could not decrypt API key");
            }
        }

        // Runs even when TryDecrypt returned false, so the out value replaces the stored one in
        // either case.
        configuration.Config.AuthHeaderValue = decryptedApiKey;
    }

    private async Task WaitForAcsToBeRunningAndSetIpAddressAsync(CancellationToken ct)
    {
        var isConnectedToAcs = false;
        // Candidate addresses come from the server certificate loaded during the prerequisite
        // check.
        var potentialIpAddresses = certificateService.GetIpAddressesFromCertificate(configuration.ServerCertificate);
        // Each round tries every address in order and stops at the first one that returns a
        // non-empty server name, leaving DownloadIp set to it. If none answers, DownloadIp stays
        // on the last address tried and the round repeats after the delay; with an empty address
        // list the method only waits until cancelled.
        while (!ct.IsCancellationRequested)
        {
            foreach (var ipAddress in potentialIpAddresses)
            {
                configuration.DownloadIp = ipAddress;
                var serverName = await configurationService.GetServerNameAsync(ct);
                if (!string.IsNullOrEmpty(serverName))
                {
                    logger.LogInformation("ACS seems to be running.");
                    isConnectedToAcs = true;
                    break;
                }
            }

            if (isConnectedToAcs)
            {
                break;
            }

            logger.LogWarning($"Can't connect to ACS server will retry in {timeToWaitUntilReconnectToAcs.TotalSeconds} seconds.");
            // Throws TaskCanceledException when ct is cancelled during the wait, and ExecuteAsync
            // lets that propagate.
            await Task.Delay(timeToWaitUntilReconnectToAcs, ct);
        }
    }

    private async Task<bool> GetLocalEventSessionTokenAsync()
    {
        logger.LogDebug("Trying to get a valid event session token.");

        // Example with NumberOfRetries 5: tries 0 to 4 each fail, post a retry notice and wait two
        // minutes. At tries 5, a failure posts the final notice and returns false.
        for (var tries = 0; tries <= NumberOfRetries; tries++)
        {
            var validEventSession =
                await eventService.GetEventsSessionAsync(CancellationToken.None);

            if (validEventSession)
            {
                logger.LogDebug("Event session token found.");
                return true;
            }

            if (tries == NumberOfRetries)
            {
                await logService.PostEventLogAsync(Localization.CouldNotConnectToACS,
                    Localization.ResourceManager.GetString("CouldNotConnectToACS", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)),
                    CancellationToken.None);
                return false;
            }

            // Each notice is sent as two strings, the culture-specific text and the
            // default-language text, both formatted with 2 to match the two-minute delay below.
            await logService.PostEventLogAsync(string.Format(CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode),
                    Localization.CouldNotConnectToACSRetry,
                    2),
                string.Format(CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode),
                    Localization.ResourceManager.GetString("CouldNotConnectToACSRetry", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)),
                    2),
                CancellationToken.None);

            // No token is passed, so this delay cannot be cancelled.
            await Task.Delay(TimeSpan.FromMinutes(2));
        }

        return false;
    }

    private async Task EstablishConfigAsync()
    {
        logger.LogDebug("Trying to find/create a valid configuration.");

        try
        {
            // The pattern matches any non-null config, so a stored config is used as it is and
            // nothing is written.
            if (await applicationConfigService.GetFirstConfigAsync() is { } config)
            {
                configuration.Config = config;
                logger.LogDebug("Valid config found");
                return;
            }
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            // Read failures are logged and rethrown. Because the caller runs this outside its try
            // block, they end ExecuteAsync without the telemetry report.
            logger.LogError("Could not get configuration from local database " + e.Message);
            throw;
        }

        logger.LogDebug("No valid config found, trying to create a new config");

        // Assigned before the database write, so if AddConfigAsync throws, Configuration.Config
        // still holds this new object when the exception propagates.
        configuration.Config = new Config()
        {
            ScheduleId = string.Empty,
        };

        try
        {
            await applicationConfigService.AddConfigAsync(configuration.Config);

            logger.LogDebug("Configuration created");
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            logger.LogError("Could not post configuration to local database " + e.Message);
            throw;
        }
    }

    private async Task<bool> EstablishWebPageAsync(CancellationToken ct)
    {
        logger.LogDebug("Trying to find/create plugin web page");

        // An existing page is left as it is; only a missing page is created.
        var webPageExists = await webPageService.RecordingBackupWebPageExistsAsync(ct);

        if (!webPageExists)
        {
            logger.LogDebug("No plugin web page found, trying to create a web page");

            // Describes the settings page for ACS: its key, its Uri on the local API address, and
            // the translation containers for its labels, group and tooltips.
            var addWebPageRequest = new AddWebPageRequest()
            {
                AddWebPageData = new()
                {
                    LanguageContainer = LanguageConstants.SettingsTranslation,
                    Key = StringConstants.RecordingReplicatorPageId.ToString(),
                    Uri = Configuration.Configuration.LocalApiIp,
                    PluginId = StringConstants.ComponentId,
                    HelpTopicId = "RecordingReplicator",
                    ToolTips = LanguageConstants.TranslationSettingPageToolTips,
                    GroupLanguageContainer = LanguageConstants.RecordingReplicatorTranslation,
                    ProductionStatus = "Preview",
                    Type = "ConfigurationItem",
                    UserPermission = "ManageSystem",
                }
            };

            var addWebPageSuccess = await webPageService.PostAddWebPageAsync(addWebPageRequest, ct);

            if (!addWebPageSuccess)
            {
                logger.LogError("Could not add webpage to Axis Camera Station");
                // Only a failed add returns false; a page that already existed and one that was
                // just added both return true.
                return false;
            }

            logger.LogDebug("Plugin web page created");
        }

        // Logged on both paths, including right after a page was created.
        logger.LogDebug("Plugin web page found");

        return true;
    }

    /// <summary>
    /// An async void handler, so the event raiser cannot await it or observe its exceptions.
    /// Non-fatal ones are caught and logged here instead of escaping. The synchronization runs
    /// without a cancellation token.
    /// </summary>
    private async void OnValidConfigurationSet(object sender, EventArgs e)
    {
        try
        {
            await synchronizationService.SynchronizeAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            logger.LogWarning(ex, "Failed to synchronize after configuration update");
        }
    }

    /// <summary>
    /// Releases the disposable services this class holds and detaches the event handler, so the
    /// config service no longer references this instance.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            configuration?.Dispose();
            longPollingService?.Dispose();
            telemetryService?.Dispose();
            applicationConfigService.ValidConfigurationSetEvent -= OnValidConfigurationSet;
        }
    }

    /// <summary>
    /// Sealed, so subclasses extend cleanup only through Dispose(bool); base.Dispose runs after
    /// this class's own cleanup.
    /// </summary>
    public sealed override void Dispose()
    {
        Dispose(true);
        base.Dispose();
        GC.SuppressFinalize(this);
    }
}
