/*
 * Keeps the in-memory Configuration.Config in step with the stored row. An update first writes the
 * row, then replaces Config with a copy whose key is decrypted, then hands the matching schedule
 * to the schedule service. Verifying a configuration file puts a candidate into Config just for
 * the sign-in and puts the previous one back on every failure. ReloadSchedule looks schedules up
 * in Configuration.AllSchedules, which GetSchedulesListAsync refreshes.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.Repositories;
using Landanix.Plugin.Scheduler;

namespace Landanix.Plugin.Configuration;

/// <summary>
/// The stored configuration (one row) and the configuration file that sets the destination. The
/// database keeps the API key encrypted; Configuration.Config holds it decrypted.
/// </summary>
public class ApplicationConfigService : GenericServiceBase<ApplicationConfigService>, IApplicationConfigService
{
    /// <summary>
    /// Every read of the configuration goes to the row with this id.
    /// </summary>
    private const long FirstConfigId = 1;
    private readonly IConfigRepository configRepository;
    private readonly IExportAuthenticationService exportAuthenticationService;
    private readonly IScheduleService scheduleService;
    private readonly Configuration configuration;

    public ApplicationConfigService(ILogger<ApplicationConfigService> logger, IConfigRepository configRepository,
        IExportAuthenticationService exportAuthenticationService, IScheduleService scheduleService, Configuration configuration) : base(logger)
    {
        this.configRepository = configRepository;
        this.exportAuthenticationService = exportAuthenticationService;
        this.scheduleService = scheduleService;
        this.configuration = configuration;
    }

    public event EventHandler<EventArgs> ValidConfigurationSetEvent;

    public Task<Config> GetFirstConfigAsync() => configRepository.GetConfigEntityFromIdAsync(FirstConfigId);

    public void SetUserToken(IHeaderDictionary headers)
    {
        // The token is replaced only when the header is present, so otherwise the earlier token
        // stays.
        if (headers.TryGetValue(StringConstants.UserTokenHeader, out var token))
        {
            configuration.UserToken = token.ToString();
        }
    }

    public Task<bool> AddConfigAsync(Config config) => configRepository.AddConfigAsync(config);

    /// <summary>
    /// A stored change takes effect at once, the backup's schedule included.
    /// </summary>
    public async Task<bool> UpdateConfigAsync(Config config)
    {
        // When the write fails, Config in memory is left untouched.
        if (!await configRepository.UpdateConfigAsync(config))
        {
            return false;
        }

        // Config arrives here with the key encrypted. Keep decrypts that key for memory, and the
        // stored row keeps it encrypted.
        Keep(config);
        ReloadSchedule();
        return true;
    }

    public async Task<bool> UpdateBackupEnabledAsync(bool @checked)
    {
        // This reads the stored row, whose key is encrypted, so that UpdateConfigAsync can decrypt
        // it again.
        var config = await GetFirstConfigAsync();
        if (config == null)
        {
            return false;
        }

        config.BackupEnabled = @checked;
        return await UpdateConfigAsync(config);
    }

    public async Task<ScheduleList> GetSchedulesListAsync()
    {
        // The list is also cached on Configuration, where ReloadSchedule looks up the selected
        // schedule.
        configuration.AllSchedules = await scheduleService.GetScheduleListAsync(CancellationToken.None);
        return configuration.AllSchedules;
    }

    /// <summary>
    /// Checks the file, signs in to its destination with its key, then stores it (the key
    /// encrypted) and raises ValidConfigurationSetEvent. Any failure leaves the old configuration.
    /// </summary>
    public async Task<bool> TryVerifyAndAuthenticateConfigFileAsync(ConfigFile configFile)
    {
        // This is kept so that each failure path, exceptions included, can restore it.
        var previous = configuration.Config;
        try
        {
            // The address must be absolute, so a bare host name with no scheme is rejected.
            if (configFile == null || string.IsNullOrWhiteSpace(configFile.ApiKey) ||
                !Uri.TryCreate(configFile.RemoteServerUri, UriKind.Absolute, out _))
            {
                LogWarning("The configuration file lacks a key or a destination address.");
                return false;
            }

            // Starting from a copy of the current config carries over the settings the file lacks,
            // such as the schedule and the backup flag.
            var candidate = Clone(previous);
            candidate.RemoteServerUri = configFile.RemoteServerUri;
            candidate.DestinationServerName = configFile.DestinationServerName;
            candidate.HttpsCertificate = configFile.HttpsCertificate;
            candidate.AuthHeaderValue = configFile.ApiKey;
            // The destination's certificate is checked against the file's while signing in.
            configuration.Config = candidate;
            // Config must already be the candidate, because the destination certificate check
            // reads Configuration.Config during this call.
            if (!await exportAuthenticationService.AuthenticateAsync(configFile.RemoteServerUri, configFile.ApiKey, CancellationToken.None))
            {
                configuration.Config = previous;
                return false;
            }

            var stored = Clone(candidate);
            // Only the stored copy gets the encrypted key, while the candidate left in Config
            // keeps the plain key.
            stored.AuthHeaderValue = StringEncryption.Encrypt(configFile.ApiKey);
            // The row is added when none exists yet and overwritten otherwise. This writes through
            // the repository directly, so unlike UpdateConfigAsync it reloads no schedule.
            var saved = await GetFirstConfigAsync() == null ? await AddConfigAsync(stored) : await configRepository.UpdateConfigAsync(stored);
            if (!saved)
            {
                configuration.Config = previous;
                return false;
            }

            // The id is copied over in case adding the row set it on the stored copy, so Config
            // names the same row.
            candidate.Id = stored.Id;

            // The event is raised only after the row is saved, so listeners already see the new
            // Config.
            ValidConfigurationSetEvent?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError("Could not verify the configuration file", e);
            configuration.Config = previous;
            return false;
        }
    }

    private void Keep(Config config)
    {
        var kept = Clone(config);
        // A failed decryption leaves apiKey null, so Config then holds no key.
        StringEncryption.TryDecrypt(config.AuthHeaderValue, out var apiKey);
        kept.AuthHeaderValue = apiKey;
        configuration.Config = kept;
    }

    private void ReloadSchedule()
    {
        // Schedule ids are matched ignoring case. With no match, a bare schedule carrying only the
        // id is passed on.
        var schedule = configuration.AllSchedules.Schedules.Find(s => string.Equals(s.ScheduleId.Id, configuration.Config.ScheduleId, StringComparison.OrdinalIgnoreCase));
        scheduleService.TriggerReloadOfSchedule(schedule ?? new Schedule { ScheduleId = new ScheduleId { Id = configuration.Config.ScheduleId } });
    }

    /// <summary>
    /// Makes a deep copy by round-tripping through JSON, which copies only the public properties,
    /// so changes to the copy never reach the original.
    /// </summary>
    private static Config Clone(Config config) => JsonSerializer.Deserialize<Config>(JsonSerializer.Serialize(config));
}
