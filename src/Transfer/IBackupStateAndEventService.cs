/*
 * Declares a settable LastSynced string, a progress event carrying a string, and a
 * progress-reporting method.
 */
using System;

namespace Landanix.Plugin.Transfer;

public interface IBackupStateAndEventService
{
    event EventHandler<string> ProgressChangeEvent;
    string LastSynced { get; set; }

    void ProgressHasOccured(string progress);
}
