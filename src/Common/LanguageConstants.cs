using System.Collections.Generic;

namespace Landanix.Plugin.Common;

/// <summary>
/// Texts of the settings page that ACS shows, by language code (English only).
/// </summary>
public static class LanguageConstants
{
    public static readonly Dictionary<string, string> SettingsTranslation = new() { { "en", "Recording replicator" } };

    public static readonly Dictionary<string, string> TranslationSettingPageToolTips = new() { { "en", "Back up recordings, bookmarks and event categories to another server" } };

    public static readonly Dictionary<string, string> RecordingReplicatorTranslation = new() { { "en", "Recording backup" } };
}
