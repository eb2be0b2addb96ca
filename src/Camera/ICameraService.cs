/*
 * Declares the asynchronous operations on stored cameras: lookup by numeric id, add, update and
 * remove, per-camera and all-camera selection flags, queries on those flags, and a refresh that
 * returns the resulting list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Camera;

public interface ICameraService
{
    Task<List<CameraEntity>> GetCamerasAsync();
    Task<CameraEntity> GetCameraAsync(long id);
    Task<bool> AddCameraAsync(CameraEntity camera);
    Task<bool> UpdateCameraAsync(CameraEntity camera);
    Task<bool> RemoveCameraAsync(long id);
    Task<bool> ChangeCameraSelectionAsync(long id, bool selected);
    Task<bool> ChangeAllCameraSelectionAsync(bool selected);
    Task<bool> AllCamerasAreSelectedAsync();
    /// <summary>
    /// This is the only member that takes a CancellationToken.
    /// </summary>
    Task<List<CameraEntity>> UpdateExistingCamerasListAsync(CancellationToken ct);
    Task<bool> IsAnyCameraSelectedAsync();
}
