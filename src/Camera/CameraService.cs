/*
 * Keeps a locally stored camera list in step with the camera list from the ACS server, and manages
 * which cameras are selected. Plain reads and writes pass straight to the cameras repository.
 * UpdateExistingCamerasListAsync fetches the full remote list, prunes stored cameras the server no
 * longer lists, then adds new cameras and refreshes the names of existing ones. The selection
 * methods change Selected on stored cameras, write them back and post an audit log entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Properties;
using Landanix.Plugin.Repositories;
using Range = Landanix.Plugin.Common.JsonObjects.Range;

namespace Landanix.Plugin.Camera;

public class CameraService : GenericServiceBase<CameraService>, ICameraService
{
    private readonly ILogService logService;
    private readonly ICamerasRepository camerasRepository;
    
    public CameraService(
        ILogService logService,
        IHttpClientFactory httpClientFactory,
        ILogger<CameraService> logger,
        ICamerasRepository camerasRepository)
        : base(logger, httpClientFactory)
    {
        this.logService = logService;
        this.camerasRepository = camerasRepository;
    }

    public async Task<List<CameraEntity>> GetCamerasAsync() => await camerasRepository.GetCamerasAsync();

    public async Task<CameraEntity> GetCameraAsync(long id) => await camerasRepository.GetCameraAsync(id);

    public async Task<bool> AddCameraAsync(CameraEntity camera) => await camerasRepository.AddCameraAsync(camera);
    
    public async Task<bool> UpdateCameraAsync(CameraEntity camera) => await camerasRepository.UpdateCameraAsync(camera);
    
    public async Task<bool> RemoveCameraAsync(long id) => await camerasRepository.RemoveCameraAsync(id);

    /// <summary>
    /// Returns false only when no stored camera has the id. Otherwise it returns true once the
    /// update and audit post are awaited, whatever bool UpdateCameraAsync returns.
    /// </summary>
    public async Task<bool> ChangeCameraSelectionAsync(long id, bool selected)
    {
        var cameraEntity = await GetCameraAsync(id);
        if (cameraEntity == null)
        {
            LogInformation($"No camera with id: {id} found");
            return false;
        }

        cameraEntity.Selected = selected;
        await UpdateCameraAsync(cameraEntity);
        // The audit entry gets two texts, each the checked or cleared message with the camera name
        // filled in. The first comes from the Localization property, and the second from the same
        // resource key looked up for the default language code.
        await logService.PostAuditLogAsync(
            selected
                ? string.Format(CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode), Localization.CheckedCamera, cameraEntity.Name)
                : string.Format(CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode), Localization.ClearedCamera, cameraEntity.Name),
            selected
                ? string.Format(Localization.Culture, Localization.ResourceManager.GetString("CheckedCamera",
                        CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)), cameraEntity.Name)
                : string.Format(CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode),
                    Localization.ResourceManager.GetString("ClearedCamera", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)),
                    cameraEntity.Name));
        
        return true;
    }

    /// <summary>
    /// Writes each camera separately, then posts one audit entry for the whole change: three
    /// cameras mean three updates and one post. An empty list still posts the entry and returns
    /// true.
    /// </summary>
    public async Task<bool> ChangeAllCameraSelectionAsync(bool selected)
    {
        var cameras = await GetCamerasAsync();

        foreach (var cameraEntity in cameras)
        {
            cameraEntity.Selected = selected;
            await UpdateCameraAsync(cameraEntity);
        }
        
        await logService.PostAuditLogAsync(selected
                ? Localization.CheckedSelectAllCameras
                : Localization.ClearedSelectAllCameras,
            selected
                ? Localization.ResourceManager.GetString("CheckedSelectAllCameras", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode))
                : Localization.ResourceManager.GetString("ClearedSelectAllCameras", CultureInfo.GetCultureInfo(StringConstants.DefaultLanguageCode)));
        
        return true;
    }

    public async Task<bool> AllCamerasAreSelectedAsync()
    {
        var cameras = await GetCamerasAsync();
        // All is true for an empty list, so with no stored cameras this reports true.
        return cameras.All(camera => camera.Selected);
    }

    public async Task<List<CameraEntity>> UpdateExistingCamerasListAsync(CancellationToken ct)
    {
        var acsCameras = await GetCameraListAsync(ct);
        // A failed fetch returns the store as it stands, with nothing removed.
        if (acsCameras == null)
        {
            return await GetCamerasAsync();
        }

        // Pruning runs first, so the loop only sees stored cameras the server still lists. For
        // example, server A, B, C and store B, D: D is removed, A and C are added, B is renamed,
        // and the result is B, A, C.
        var databaseCameras = await DeleteCamerasAsync(acsCameras);

        foreach (var camera in acsCameras.CameraList)
        {
            var cameraToUpdate = databaseCameras.Find(c => c.CameraId == camera.CameraId.Id);
            
            if (cameraToUpdate == null)
            {
                await AddCameraAsync((CameraEntity)camera);
                databaseCameras.Add((CameraEntity)camera);
            }
            else
            {
                // Only the name comes from the server. The stored entity's other values, such as
                // Selected, are written back unchanged.
                cameraToUpdate.Name = camera.Name;
                await UpdateCameraAsync(cameraToUpdate);
            }
        }

        return databaseCameras;
    }

    public async Task<bool> IsAnyCameraSelectedAsync()
    {
        var cameras = await GetCamerasAsync();
        // A null list counts as no selection.
        return cameras?.Any(c => c.Selected) ?? false;
    }

    private async Task<Cameras> GetCameraListAsync(CancellationToken ct)
    {
        // Requests everything in one call: elements from index 0, up to int.MaxValue of them.
        Range cameraRange = new Range()
        {
            RangeData = new RangeData
            {
                StartIndex = 0,
                NumberOfElements = int.MaxValue
            }
        };

        // Invalid Cameras JSON and any exception for which IsNotFatal holds both end in null,
        // which the caller treats as a failed fetch. Other exceptions propagate.
        try
        {
            return await HttpClientFactory.PostAsync<Cameras, Range>($"Acs/Api/{StringConstants.CameraListFacadeUrl}", cameraRange, ct);
        }
        catch (System.Text.Json.JsonException)
        {
            LogError($"Could not parse response as Cameras");
            return null;
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            LogError($"Could not get cameras from ACS {ex}", ex);
            return null;
        }
    }

    private async Task<List<CameraEntity>> DeleteCamerasAsync(Cameras cameras)
    {
        var databaseCameras = await GetCamerasAsync();
        if (cameras == null)
        {
            return databaseCameras;
        }
        
        // FindAll builds a separate list of stored cameras whose CameraId matches no remote
        // CameraId.Id, so removing from databaseCameras inside the loop does not disturb the
        // enumeration. An empty remote list selects every stored camera.
        foreach (var camera in databaseCameras.FindAll(d => cameras.CameraList.All(camera => d.CameraId != camera.CameraId.Id)))
        {
            await RemoveCameraAsync(camera.Id);
            databaseCameras.Remove(camera);
        }

        return databaseCameras;
    }
}
