/*
 * Runs the plugin either as a long-lived Windows service or as a one-off configuration-sheet
 * generator, chosen by the command-line arguments. With no arguments it builds a generic host with
 * HTTPS Kestrel on loopback, registers the application services and background workers, brings the
 * database schema up to date, then runs until stopped. With a first argument equal to
 * GenerateConfigurationSheetContent (ignoring case) it builds a smaller host and returns the exit
 * code of GenerateHtmlAsync. Before the service host is built, the static PluginCertPath is filled
 * from the registry so the Kestrel setup can read it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Axis.Acs.ServiceApi.DependencyInjection;
using Axis.Acs.ServiceApi.NatsCommunication.Connection;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Landanix.Plugin.Camera;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.DataExport;
using Landanix.Plugin.DataSynchronization;
using Landanix.Plugin.Events;
using Landanix.Plugin.EventCategories;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Migrations;
using Landanix.Plugin.Models;
using Landanix.Plugin.Repositories;
using Landanix.Plugin.Scheduler;
using Landanix.Plugin.Scheduler.Core;
using Landanix.Plugin.Telemetry;
using Landanix.Plugin.Telemetry.Model;
using Landanix.Plugin.Transfer;
using Landanix.Plugin.WebPage;
using Landanix.Plugin.Common;
using Landanix.Plugin.Connections.Extensions;
using Landanix.Plugin.Progress;

namespace Landanix.Plugin;

internal class Program
{
    /// <summary>
    /// Returns 0 after the service host stops or when the argument is not recognised; any other
    /// exit code comes only from the configuration-sheet path.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // ReSharper disable once AssignNullToNotNullAttribute
        if (args.Length < 1)
        {
            using IHost host = CreateHostBuilder(args).Build();
            // The host must be built first because migration resolves DatabaseContext from its
            // container; running it before RunAsync means hosted services start against an
            // up-to-date schema.
            await CreateDbIfNotExistsAsync(host);
            // Blocks until the host shuts down, for example when the Windows service is stopped.
            await host.RunAsync();
        }
        else
        {
            // Any other first argument falls through without building a host, so the process exits
            // with 0.
            if (string.Equals(args[0], StringConstants.GenerateConfigurationSheetContent,
                    StringComparison.OrdinalIgnoreCase))
            {
                // This host is never started; GenerateHtmlAsync receives it to resolve the
                // services registered below.
                var host = Host.CreateDefaultBuilder(args)
                    .ConfigureServices(services =>
                    {
                        services.AddDbContextFactory<DatabaseContext>();

                        // Here these services are singletons, whereas the service host registers
                        // most of them as transient.
                        services.AddSingleton<ICertificateService, CertificateService>();
                        services.AddSingleton<ILogService, LogService>();
                        services.AddSingleton<Configuration.Configuration>();
                        services.AddSingleton<IRegistryService, RegistryService>();
                        services.AddSingleton<IServiceHelper, ServiceHelper>();

                        // The Basic header is an empty user name plus the ExternalApiKey as
                        // password, passed through ToBase64; for a key "abc" the text before
                        // encoding is ":abc". Each request may take up to 120 minutes, the handler
                        // is recycled every 5 minutes, server certificates are checked by
                        // ICertificateService.ValidateCertificate, and the process's Windows
                        // credentials are sent.
                        services.AddHttpClient(StringConstants.HttpClientLocalAcsServer, (s, client) =>
                            {
                                client.Timeout = TimeSpan.FromMinutes(120);
                                client.DefaultRequestHeaders.Authorization = new("Basic",
                                    $":{s.GetService<Configuration.Configuration>()!.ExternalApiKey}".ToBase64());
                            }).SetHandlerLifetime(TimeSpan.FromMinutes(5))
                            .ConfigurePrimaryHttpMessageHandler(x =>
                                new HttpClientHandler
                                {
                                    ServerCertificateCustomValidationCallback =
                                        x.GetService<ICertificateService>()!.ValidateCertificate,
                                    UseDefaultCredentials = true
                                });

                        // Registered after AddHttpClient, so resolving IHttpClientFactory returns
                        // this singleton rather than the framework's default registration.
                        services.AddSingleton<IHttpClientFactory, HttpClientFactory>();

                        services.AddSingleton<ICamerasRepository, CamerasRepository>();
                    }).Build();

                // CancellationToken.None means generation cannot be cancelled from here.
                return await GenerateConfigurationSheetHtml.GenerateHtmlAsync(host, System.Threading.CancellationToken.None);

            }
        }

        return 0;
    }

    private static IHostBuilder CreateHostBuilder(string[] args)
    {
        // Path.Join builds the subkey from the fixed product path, the component name and the
        // component id; if the key does not exist, key is null.
        using var key = Registry.LocalMachine.OpenSubKey(Path.Join(@"Software\Axis Communications\Axis Camera Station Server", StringConstants.RegistryComponentName, StringConstants.ComponentId));
        // Stored statically because the Kestrel lambda below runs later, during Build; falls back
        // to an empty string when the key or the value is missing.
        Configuration.Configuration.PluginCertPath = key?.GetValue(@"CertificatePath")?.ToString() ?? string.Empty;

        return Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureLogging((_, logging) =>
            {
                // Debug is the overall floor, but the two filters below raise ASP.NET Core and EF
                // Core categories to Warning to keep their output down.
                logging.SetMinimumLevel(LogLevel.Debug);

                logging.AddLog4Net(new LoggingConfiguration().Configure(), true);
                logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
                logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();
                webBuilder.ConfigureKestrel(serverOptions =>
                {
                    // Binding to the loopback address on port 62476 makes the web endpoint
                    // reachable only from the same machine.
                    serverOptions.Listen(System.Net.IPAddress.Loopback, 62476, listenOptions =>
                    {
                        // Loads the certificate file at PluginCertPath with an empty password.
                        listenOptions.UseHttps(Configuration.Configuration.PluginCertPath, string.Empty);
                    });
                });
            })
            .ConfigureServices((_, services) =>
            {
                // One shared Configuration instance supplies ExternalApiKey to the HTTP client
                // lambdas below.
                services.AddSingleton<Configuration.Configuration>();

                services.AddAcsServiceApi();

                // Transient registrations give every consumer a new instance on each resolution.
                services.AddTransient<IBackupService, BackupService>();
                services.AddTransient<IEventCategoryService, EventCategoryService>();
                services.AddTransient<IBackupRecordingService, BackupRecordingService>();
                services.AddTransient<ILogService, LogService>();
                services.AddTransient<ICameraService, CameraService>();
                services.AddTransient<ICertificateService, CertificateService>();
                services.AddTransient<IConfigurationService, ConfigurationService>();
                services.AddTransient<IEventService, EventService>();
                services.AddTransient<IExportAuthenticationService, ExportAuthenticationService>();
                services.AddTransient<IBackupBookmarkService, BackupBookmarkService>();
                services.AddTransient<IBookmarkService, BookmarkService>();
                services.AddTransient<IBookmarkExportService, BookmarkExportService>();
                services.AddTransient<IEventCategorySynchronizationService, EventCategorySynchronizationService>();

                // Same settings as the local client in the generator host.
                services.AddHttpClient(StringConstants.HttpClientLocalAcsServer, (s, client) =>
                    {
                        client.Timeout = TimeSpan.FromMinutes(120);
                        client.DefaultRequestHeaders.Authorization = new("Basic",
                            $":{s.GetService<Configuration.Configuration>()!.ExternalApiKey}".ToBase64());
                    }).SetHandlerLifetime(TimeSpan.FromMinutes(5))
                    .ConfigurePrimaryHttpMessageHandler(x =>
                        new HttpClientHandler
                        {
                            ServerCertificateCustomValidationCallback =
                                x.GetService<ICertificateService>()!.ValidateCertificate,
                            UseDefaultCredentials = true
                        });

                // Differs from the local client only in validating certificates with
                // ValidateDestinationServerCertificate, so the remote server can be checked by a
                // separate rule.
                services.AddHttpClient(StringConstants.HttpClientRemoteAcsServer, (s, client) =>
                    {
                        client.Timeout = TimeSpan.FromMinutes(120);
                        client.DefaultRequestHeaders.Authorization = new("Basic",
                            $":{s.GetService<Configuration.Configuration>()!.ExternalApiKey}".ToBase64());

                    }).SetHandlerLifetime(TimeSpan.FromMinutes(5))
                    .ConfigurePrimaryHttpMessageHandler(x =>
                        new HttpClientHandler
                        {
                            ServerCertificateCustomValidationCallback =
                                x.GetService<ICertificateService>()!.ValidateDestinationServerCertificate,
                            UseDefaultCredentials = true
                        });

                services.AddTransient<ITransferRecordingService, TransferRecordingService>();
                services.AddTransient<IWebPageService, WebPageService>();
                services.AddTransient<IRecordedMediaService, RecordedMediaService>();
                services.AddTransient<IRecordingExportService, RecordingExportService>();
                services.AddTransient<IRegistryService, RegistryService>();

                services.AddTransient<ICamerasRepository, CamerasRepository>();
                services.AddTransient<IConfigRepository, ConfigRepository>();
                services.AddTransient<IRecordedMediaRepository, RecordedMediaRepository>();
                services.AddTransient<IBookmarkRepository, BookmarkRepository>();

                // Singletons live for the whole process, so any state they hold is shared by all
                // consumers and workers.
                services.AddSingleton<ISynchronizationService, SynchronizationService>();
                services.AddSingleton<IApplicationConfigService, ApplicationConfigService>();
                services.AddSingleton<INatsConnectionSettingsProvider, NatsConnectionSettingsProvider>();
                // As in the generator host, this replaces the default IHttpClientFactory
                // registration.
                services.AddSingleton<IHttpClientFactory, HttpClientFactory>();
                services.AddSingleton<IBackupStateAndEventService, BackupStateAndEventService>();
                services.AddSingleton<ILongPollingService, LongPollingService>();
                services.AddSingleton<IScheduleService, ScheduleService>();
                services.AddSingleton<ITelemetryService, TelemetryService>();
                services.AddSingleton<TelemetryData>();
                services.AddSingleton<IComponentReadyService, ComponentReadyService>();
                services.AddSingleton<IDateTime, SchedulerDateTime>();
                services.AddSingleton<IManualJobService, ManualJobService>();

                // Registered by concrete type, so consumers must ask for ManualJobManagerService
                // itself.
                services.AddSingleton<ManualJobManagerService>();

                // The factory passes the logger and IDateTime explicitly; GetService yields null
                // instead of throwing if either is not registered.
                services.AddSingleton<ScheduleManagerService>(s => new ScheduleManagerService(
                    s.GetService<ILogger<ScheduleManagerService>>(),
                    s.GetService<IDateTime>()));

                // The host starts these workers; with concurrent start enabled below, registration
                // order does not determine start order.
                services.AddHostedService<SrPlugin>();
                services.AddHostedService<ScheduleWorker>();
                services.AddHostedService<ManualJobWorker>();
                services.AddHostedService<ProgressService>();
                services.AddHostedService<HandleEventsService>();

                services.Configure<HostOptions>(options =>
                {
                    // Workers start and stop in parallel rather than one after another.
                    options.ServicesStartConcurrently = true;
                    options.ServicesStopConcurrently = true;

                    // The host allows 120 seconds in total for startup and for shutdown.
                    options.StartupTimeout = TimeSpan.FromSeconds(120);
                    options.ShutdownTimeout = TimeSpan.FromSeconds(120);
                });
            });
    }

    private static async Task CreateDbIfNotExistsAsync(IHost host)
    {
        // An async scope is needed because DatabaseContext is resolved as a scoped service and is
        // disposed when the scope ends.
        await using var scope = host.Services.CreateAsyncScope();
        try
        {
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            // Applies all pending EF Core migrations, creating the database if it does not yet
            // exist.
            await context.Database.MigrateAsync();

            // Data corrections run only after the schema is migrated, first container ids and then
            // trigger times.
            await MigrationHelperUpdateDbValues.UpdateContainerIdWithCorrectValuesAsync(context);
            await MigrationHelperUpdateDbValues.UpdateTriggerTimeWithCorrectValuesAsync(context);
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            // The logger is resolved only on failure, from the same scope.
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();

            logger.LogError(ex, "An error occurred creating the DB.");
        }
    }
}
