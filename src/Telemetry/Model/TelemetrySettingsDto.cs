/*
 * Carries telemetry settings that cannot change after creation. They say whether anonymous data
 * may be shared and hold the session, user and deployment environment strings, all set once
 * through the constructor.
 */
namespace Landanix.Plugin.Telemetry.Model
{
    public class TelemetrySettingsDto
    {
        public TelemetrySettingsDto(bool mayShareAnonymousData, string sessionId, string userId, string deploymentEnvironment)
        {
            MayShareAnonymousData = mayShareAnonymousData;
            SessionId = sessionId;
            UserId = userId;
            DeploymentEnvironment = deploymentEnvironment;
        }

        public bool MayShareAnonymousData { get; }
        public string SessionId { get; }
        public string UserId { get; }
        public string DeploymentEnvironment { get; }

    }
}
