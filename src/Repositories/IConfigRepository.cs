using System.Threading.Tasks;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Repositories;

public interface IConfigRepository
{
    Task<Config> GetConfigEntityFromIdAsync(long id);
    Task<bool> UpdateConfigAsync(Config config);
    Task<bool> AddConfigAsync(Config config);
}
