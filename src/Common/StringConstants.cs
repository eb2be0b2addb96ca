/*
 * Apart from the constants, three fields are computed at type initialization: the database and log
 * paths, which resolve the component data folder through LogFileSystemHelper, and the page Guid,
 * which is parsed from text. Const members are copied into their callers when compiled, so using
 * one does not run that initialization. The static readonly fields do run it.
 */
using System.IO;
using Landanix.Plugin.Configuration;

namespace Landanix.Plugin.Common;

/// <summary>
/// Every name, path, header and URL the plug-in uses, in one place. Local ACS paths are relative to
/// the local server's base address, destination paths to the destination's RemoteServerUri.
/// </summary>
public static class StringConstants
{
    // Program, component and files
    public const string GenerateConfigurationSheetContent = "GenerateConfigurationSheetContent";
    public const string ConfigSheetFilePathEnvironmentVariable = "RECORDING_REPLICATOR_CONFIG_SHEET_PATH";
    /// <summary>
    /// StringEncryption also uses this as its Data Protection purpose, so changing it makes every
    /// stored encrypted API key undecryptable.
    /// </summary>
    public const string ComponentId = "Landanix.RecordingReplicator";
    public const string RegistryComponentName = "Components";
    public const string AxisCompanyName = "Landanix";
    public const string ApplicationName = "RecordingReplicator";
    public const string ComponentDataPathFile = "ComponentDataPath.txt";
    public const string DebugLog = "debug.log";
    public const string FatalLog = "fatal.log";
    /// <summary>
    /// These paths are resolved once per process, so a later change of the component data folder
    /// goes unseen.
    /// </summary>
    public static readonly string DatabaseDataFilePath = Path.Combine(LogFileSystemHelper.GetComponentDataPath(), "RecordingReplicator.db");
    /// <summary>
    /// The path ends with a directory separator, so a file name can be appended directly.
    /// </summary>
    public static readonly string LogDataFilePath = Path.Combine(LogFileSystemHelper.GetComponentDataPath(), "Logs") + Path.DirectorySeparatorChar;
    public static readonly Guid RecordingReplicatorPageId = new("5b0f6d3e-2c51-4b8e-9a7d-1f3c8e6a2b90");
    public const string DefaultLanguage = "en-US";
    public const string DefaultLanguageCode = "en";
    /// <summary>
    /// Milliseconds get three digits, and T and Z are quoted literals. The DateTime being formatted
    /// must therefore already be in UTC, or the Z suffix misstates it.
    /// </summary>
    public const string DateTimeAuditEventAlarmLogsFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
    public const string Never = "Never";
    /// <summary>
    /// This composite format has three slots: step, attempt and attempt count. For example,
    /// string.Format(Progress, 2, 1, 3) gives "Step 2: attempt 1 of 3 failed".
    /// </summary>
    public const string Progress = "Step {0}: attempt {1} of {2} failed";

    /// <summary>
    /// SetUserToken copies this request header's value into Configuration.UserToken.
    /// </summary>
    public const string UserTokenHeader = "X-User-Token";

    // Named HTTP clients
    public const string HttpClientLocalAcsServer = "LocalAcsServer";
    /// <summary>
    /// These names are passed to IHttpClientFactory, so the registrations that configure each
    /// client must use the same strings.
    /// </summary>
    public const string HttpClientRemoteAcsServer = "RemoteAcsServer";

    // Local ACS API
    public const string CameraListFacadeUrl = "CameraFacade/GetCameraList";
    /// <summary>
    /// This path and CameraListFacadeUrl lack the Acs/Api/ prefix that the other local paths carry,
    /// so the client's base address alone decides where they resolve.
    /// </summary>
    public const string AcsEventsSessionUrl = "EventFacade/CreateEventsSession";
    public const string GetEventsUrl = "Acs/Api/EventFacade/GetEvents";
    /// <summary>
    /// The value ends with a slash, so a further path segment appends without one.
    /// </summary>
    public const string WebPageFacade = "Acs/Api/WebPageFacade/";
    public const string AuditLogUrl = "Acs/Api/LogFacade/AddAuditEntry";
    public const string SystemAlarmUrl = "Acs/Api/LogFacade/AddSystemAlarm";
    public const string EventLogUrl = "Acs/Api/LogFacade/AddEventEntry";
    public const string GetRecordedMediaUrl = "Acs/Api/RecordingFacade/GetRecordedMedia";
    public const string GetRecordingsUrl = "Acs/Api/RecordingFacade/GetRecordings";
    public const string ExportRecordingUrl = "Acs/Api/RecordingFacade/ExportRecording";
    public const string GetBookmarksUrl = "Acs/Api/BookmarkFacade/GetBookmarks";
    /// <summary>
    /// ServiceHelper counts any non-empty reply from this path as the server being reachable.
    /// </summary>
    public const string GetApiVersionUrl = "Acs/Api/ServerFacade/GetApiVersion";
    public const string GetServerNameUrl = "Acs/Api/ServerFacade/GetServerName";
    public const string GetServerLanguageUrl = "Acs/Api/ServerFacade/GetServerLanguage";
    public const string GetScheduleListUrl = "Acs/Api/ScheduleFacade/GetScheduleList";
    public const string GetTelemetrySettingsUrl = "Acs/Api/TelemetryFacade/GetTelemetrySettings";
    public const string SendTelemetryUrl = "Acs/Api/TelemetryFacade/SendTelemetry";

    // Local ACS events
    public const string ScheduleChangedEvent = "ScheduleChanged";
    public const string DeviceChangedEvent = "DeviceChanged";
    public const string TelemetrySettingsChangedEvent = "TelemetrySettingsChanged";
    public const string ServerLanguageChangedEvent = "ServerLanguageChanged";
    /// <summary>
    /// These two are internal backup states, not event names that come from ACS.
    /// </summary>
    public const string BackupIsRunningState = "BackupIsRunning";
    public const string BackupIsNotRunningState = "BackupIsNotRunning";

    // Schedules
    public const string AlwaysSchedule = "Always";
    /// <summary>
    /// It has the same text as Never above, so the two cannot be told apart by value.
    /// </summary>
    public const string NeverSchedule = "Never";
    public const string ScheduledExport = "Scheduled export";
    public const string OfficeSchedule = "Office hours";
    public const string WeekendSchedule = "Weekends";
    public const string CustomScheduleType = "Custom";

    // Destination API
    public const string RecordingAuthenticationUrl = "Api/Export/Authenticate";
    /// <summary>
    /// Like AddVirtualCamera, this ends with a slash so that a further segment can be appended,
    /// unlike StoreAcsBookmark.
    /// </summary>
    public const string BodyWornUrl = "Api/Export/Containers/";
    /// <summary>
    /// This destination path has no Api/Export/ prefix, unlike the others.
    /// </summary>
    public const string ReadEventCategories = "EventCategories";
    public const string AddVirtualCamera = "Api/Export/VirtualCameras/";
    public const string StoreAcsBookmark = "Api/Export/Bookmarks";

    // Destination headers and values
    public const string AuthHeaderKey = "X-Export-Key";
    public const string AuthToken = "X-Export-Token";
    public const string VirtualCameraName = "X-Camera-Name";
    public const string HeaderMetaActive = "X-Meta-Active";
    public const string HeaderRequireLicense = "X-Require-License";
    public const string HeaderContainerUserId = "X-Container-User-Id";
    public const string HeaderContainerTriggerOnTime = "X-Container-Trigger-On";
    public const string HeaderContainerTriggerOffTime = "X-Container-Trigger-Off";
    public const string HeaderContainerType = "X-Container-Type";
    public const string HeaderContainerStatus = "X-Container-Status";
    public const string HeaderQualityLevel = "X-Quality-Level";
    public const string HeaderStartTimeIso = "X-Start-Time";
    public const string HeaderStopTimeIso = "X-Stop-Time";
    public const string HeaderRecordingTrigger = "X-Recording-Trigger";
    /// <summary>
    /// These two are literal header values rather than header names.
    /// </summary>
    public const string Mkv = "mkv";
    public const string Complete = "complete";
}
