using System.Collections.Generic;
using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Repositories;

public interface IRecordedMediaRepository
{
    Task<List<RecordedMediaEntity>> GetRecordedMediaAsync();
    Task<List<RecordedMediaEntity>> GetRecordedMediasBelongingToCameraAsync(string cameraId);
    Task<bool> AddRecordedMediaAsync(RecordedMediaEntity recordedMedia);
    Task<bool> UpdateRecordedMediaAsync(RecordedMediaEntity recordedMedia);
    Task<bool> RemoveRecordedMediaAsync(long id);
}
