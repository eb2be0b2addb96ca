/*
 * Posts audit, system alarm and event log entries to endpoints named in StringConstants. Each
 * entry is tagged with the plugin's component id and the current UTC time, formatted with the
 * invariant culture. Every method catches non-fatal exceptions and only logs them, so callers are
 * not interrupted by a failed post. Audit entries also carry the user token from the shared
 * Configuration and are skipped when that token is null.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Logging;

public class LogService : GenericServiceBase<LogService>, ILogService
{
    private readonly Configuration.Configuration _configuration;

    public LogService(ILogger<LogService> logger, IHttpClientFactory httpClientFactory,
        Configuration.Configuration configuration) : base(logger, httpClientFactory)
    {
        _configuration = configuration;
    }

    public async Task PostAuditLogAsync(string auditMessage, string loggerMessage, CancellationToken ct)
    {
        try
        {
            // Without a token the audit entry is not sent at all; the message is only written to
            // the local log as a warning.
            if (_configuration.UserToken == null)
            {
                LogWarning("UserToken is missing can't send audit log with message: " + auditMessage);
                return;
            }

            // The timestamp is taken at send time, not when the audited action happened.
            await HttpClientFactory.PostAsync(StringConstants.AuditLogUrl, new AuditEntry
            {
                PluginId = StringConstants.ComponentId,
                OccurrenceTime = DateTimeOffset.UtcNow.ToString(StringConstants.DateTimeAuditEventAlarmLogsFormat,
                    CultureInfo.InvariantCulture),
                Message = auditMessage,
                UserToken = _configuration.UserToken
            }, ct);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not post audit log to ACS {e}", e);
        }
    }

    public async Task PostSystemAlarmAsync(string alarmMessage, string loggerMessage, CancellationToken ct)
    {
        try
        {
            // The logger message is written locally before the post, so it is kept even when the
            // alarm post fails.
            LogInformation(loggerMessage);

            await HttpClientFactory.PostAsync(StringConstants.SystemAlarmUrl, new AlarmEntry
            {
                PluginId = StringConstants.ComponentId,
                Message = alarmMessage,
                OccurrenceTime = DateTimeOffset.UtcNow.ToString(StringConstants.DateTimeAuditEventAlarmLogsFormat,
                    CultureInfo.InvariantCulture)
            }, ct);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not post system alarm to ACS {e}", e);
        }
    }

    public async Task PostEventLogAsync(string eventMessage, string loggerMessage, CancellationToken ct)
    {
        try
        {
            // Same entry shape as the alarm post, sent to the event log endpoint instead.
            await HttpClientFactory.PostAsync(StringConstants.EventLogUrl, new EventEntry
            {
                PluginId = StringConstants.ComponentId,
                Message = eventMessage,
                OccurrenceTime = DateTimeOffset.UtcNow.ToString(StringConstants.DateTimeAuditEventAlarmLogsFormat,
                    CultureInfo.InvariantCulture)
            }, ct);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            LogError($"Could not post event log to ACS {e}", e);
        }
    }
}
