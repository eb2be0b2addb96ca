/*
 * Keeps a thread-safe first-in, first-out queue of run-now job delegates. EnqueueRunNowJob adds a
 * delegate, or logs a warning and ignores it when it is null. GetAllJobs drains the queue,
 * removing each delegate as it is yielded.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Scheduler.Core
{
    public sealed class ManualJobService : IManualJobService
    {
        private readonly ILogger logger;
        private readonly ConcurrentQueue<Func<CancellationToken, Task>> jobCollection = new ConcurrentQueue<Func<CancellationToken, Task>>();

        public ManualJobService(ILogger<ManualJobService> logger)
        {
            this.logger = logger;
        }

        public void EnqueueRunNowJob(Func<CancellationToken, Task> executeJobProvider)
        {
            if (executeJobProvider == null)
            {
                logger.LogWarning($"{nameof(executeJobProvider)} is null");
                return;
            }

            jobCollection.Enqueue(executeJobProvider);
            logger.LogInformation($"successfully qeued manual job");
        }

        public IEnumerable<Func<CancellationToken, Task>> GetAllJobs()
        {
            // Draining is lazy: items leave the queue only as the caller enumerates. Jobs enqueued
            // during enumeration are yielded too, and stopping early leaves the rest queued.
            while (!jobCollection.IsEmpty)
            {
                if (jobCollection.TryDequeue(out Func<CancellationToken, Task> item))
                {
                    yield return item;
                }
            }
        }

        public bool IsJobQueueEmpty() => jobCollection.IsEmpty;
    }
}
