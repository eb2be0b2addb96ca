/*
 * A one-shot readiness signal: SetReady completes a shared task, repeat calls are ignored, and
 * waiters' continuations never run inline inside SetReady.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Common;

public class ComponentReadyService : IComponentReadyService
{
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void SetReady() => ready.TrySetResult();

    public Task WaitUntilReadyAsync(CancellationToken ct) => ready.Task.WaitAsync(ct);
}
