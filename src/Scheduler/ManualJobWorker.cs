/*
 * Runs the processing of run-now jobs as a hosted background service. ExecuteAsync hands
 * ManualJobManagerService.ProcessRunNowJobsAsync to LongRunningTask.Run, passing the host's
 * stopping token. StartAsync and StopAsync only add debug logging before calling the base methods.
 */
using Axis.Core.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Scheduler.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Landanix.Plugin.Scheduler
{
    public class ManualJobWorker : BackgroundService
    {
        private readonly ILogger<ManualJobWorker> logger;
        private readonly ManualJobManagerService manualJobManagerService;

        public ManualJobWorker(ILogger<ManualJobWorker> logger, ManualJobManagerService manualJobManagerService)
        {
            this.logger = logger;
            this.manualJobManagerService = manualJobManagerService;
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug("Started ManualJobWorker");
            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug("Stopped ManualJobWorker");
            await base.StopAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The stopping token goes both to the processing call and to LongRunningTask.Run, so
            // host shutdown reaches the processing loop. The worker's task completes when that
            // loop returns.
            await LongRunningTask.Run(async () => await manualJobManagerService.ProcessRunNowJobsAsync(stoppingToken), stoppingToken);
        }
    }
}
