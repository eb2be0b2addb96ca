/*
 * Contract for listing recorded-media entries, all of them or by camera and by upload state. It
 * also updates or removes one entry, and refreshes a camera's entries and quality levels.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Transfer;

public interface IRecordedMediaService
{
    Task<List<RecordedMediaEntity>> GetRecordedMediaBelongingToCameraAsync(string cameraId);
    Task<List<RecordedMediaEntity>> GetRecordedMediaAsync();
    Task<List<RecordedMediaEntity>> GetRecordedMediaNotUploadedAsync();
    Task<List<RecordedMediaEntity>> GetRecordedMediaNotUploadedBelongingToCameraAsync(string cameraId);
    Task<bool> UpdateRecordedMediaAsync(RecordedMediaEntity recordedMediaEntity);
    Task<bool> RemoveRecordedMediaAsync(long id);
    Task UpdateQualityLevelOfRecordingsAsync(CameraEntity camera, CancellationToken ct);
    Task GetRecordedMediaAndPopulateDatabaseAsync(CameraEntity camera, DateTime stopTime, CancellationToken ct);
}
