using System.Collections.Generic;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Repositories;

public interface ICamerasRepository
{
    Task<List<CameraEntity>> GetCamerasAsync();
    Task<CameraEntity> GetCameraAsync(long id);
    Task<bool> AddCameraAsync(CameraEntity camera);
    Task<bool> UpdateCameraAsync(CameraEntity camera);
    Task<bool> RemoveCameraAsync(long id);
}
