// Stand-in for the maker's Axis.Core.Threading library (not served by any registry): the members
// the plug-in calls, written from its callers.
namespace Axis.Core.Threading
{
    public static class LongRunningTask
    {
        /// <summary>
        /// Runs the work on a dedicated thread rather than the pool.
        /// </summary>
        public static Task Run(Func<Task> work, CancellationToken ct) =>
            Task.Factory.StartNew(work, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }
}

namespace Axis.Core.Threading.CrashOnFaulted
{
    public static class TaskExtensions
    {
        /// <summary>
        /// A fire-and-forget task whose failure must not go unseen: when it faults, the process ends.
        /// </summary>
        public static void CrashOnFaulted(this Task task) =>
            task.ContinueWith(t => Environment.FailFast("A background task faulted.", t.Exception),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
}
