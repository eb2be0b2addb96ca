using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Logging;

/// <summary>
/// Posts audit, alarm and event log entries to ACS; the first text is sent, the second logged.
/// </summary>
public interface ILogService
{
    Task PostAuditLogAsync(string auditMessage, string loggerMessage, CancellationToken ct = default);
    Task PostSystemAlarmAsync(string alarmMessage, string loggerMessage, CancellationToken ct = default);
    Task PostEventLogAsync(string eventMessage, string loggerMessage, CancellationToken ct = default);
}
