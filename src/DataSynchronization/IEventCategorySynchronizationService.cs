using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.DataSynchronization;

/// <summary>
/// Makes the local event categories those of the destination.
/// </summary>
public interface IEventCategorySynchronizationService : ISynchronizationService
{
}
