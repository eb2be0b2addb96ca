/*
 * Holds backup status that services share: the last-synced text, which starts as Never, and an
 * event raised for each progress message that is not empty.
 */
using Landanix.Plugin.Common;

namespace Landanix.Plugin.Transfer;

public class BackupStateAndEventService : IBackupStateAndEventService
{
    private string lastSynced;

    public BackupStateAndEventService()
    {
        lastSynced = StringConstants.Never;
        // A no-op subscriber means the event always has at least one handler.
        ProgressChangeEvent = (_, _) => { };
    }

    public event EventHandler<string> ProgressChangeEvent;

    public string LastSynced
    {
        get => lastSynced;
        set => lastSynced = value;
    }

    public void ProgressHasOccured(string progress)
    {
        // Null or empty messages are dropped without raising the event.
        if (!string.IsNullOrEmpty(progress))
        {
            ProgressChangeEvent?.Invoke(this, progress);
        }
    }
}
