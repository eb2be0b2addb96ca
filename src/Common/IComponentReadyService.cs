using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Common;

/// <summary>
/// Signals that the start-up sequence has completed, for the workers that wait for it.
/// </summary>
public interface IComponentReadyService
{
    void SetReady();

    Task WaitUntilReadyAsync(CancellationToken ct);
}
