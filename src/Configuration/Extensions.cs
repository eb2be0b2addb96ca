namespace Landanix.Plugin.Configuration.Extensions;

public static class Extensions
{
    /// <summary>
    /// The destination's id for a local camera: the source server's name and the local id, so
    /// recordings and bookmarks of one camera share it and cameras of two servers never clash.
    /// </summary>
    public static string CreateUniqueCameraId(this Configuration configuration, string cameraId) =>
        $"{configuration.CameraPrefix}_{cameraId}";
}
