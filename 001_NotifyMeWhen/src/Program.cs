/*
 * Starts the notification service. It creates its data folders under the machine-wide application
 * data directory, sets HTTP client defaults and logging, and builds the web host with extra
 * settings from a per-environment JSON file in the Configs folder. It then picks a listening port
 * and stores it in the registry. Before the host is built, it probes the message relay endpoints
 * and registers the full publisher only when the probe succeeds. It also creates the storage
 * tables and registers the background workers and the Quartz retry job. After Build it reads the
 * real port back, maps the endpoints, checks the local database and runs until stopped, with the
 * finally block clearing the registry port and flushing logs on every exit.
 */
using Flurl.Http;
using Flurl.Http.Configuration;
using Flurl.Http.Newtonsoft;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Sinks.Humio;
using Quartz;
using TelteFen.Tools;
using TelteFen.RabbitMQ.NotifyMeWhen.Contracts;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using System.Net;
using Wolverine;
using NotifyMeWhen;
using Jobs = NotifyMeWhen.Jobs;
using Notifications = NotifyMeWhen.Notifications;
using Monitoring = NotifyMeWhen.Monitoring;
using Watches = NotifyMeWhen.Watches;
using Licensing = NotifyMeWhen.Licensing;
using Endpoints = NotifyMeWhen.Endpoints;

public class Program
{
    static async Task Main(string[] args)
    {
        // Any exception during setup or while the host runs is logged as fatal and echoed to the
        // console instead of escaping Main; the finally block runs in both cases.
        try
        {
            // =====================================================================
            //  Data paths  (ProgramData\NotifyMeWhen with sub-folders)
            // =====================================================================
            Settings.x.ProgramDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "NotifyMeWhen");

            // The three sub-folders are built from ProgramDataPath, so it has to be assigned
            // before these lines.
            Settings.x.LogPath = Path.Combine(Settings.x.ProgramDataPath, "Log");
            Settings.x.ConfigsPath = Path.Combine(Settings.x.ProgramDataPath, "Configs");
            Settings.x.LocalDatabasePath = Path.Combine(Settings.x.ProgramDataPath, "DB");

            // CreateDirectory does not fail when a folder already exists, so repeated starts reuse
            // the same folders.
            Directory.CreateDirectory(Settings.x.ProgramDataPath);
            Directory.CreateDirectory(Settings.x.LogPath);
            Directory.CreateDirectory(Settings.x.ConfigsPath);
            Directory.CreateDirectory(Settings.x.LocalDatabasePath);

            // Configure Flurl.Http client
            FlurlHttp.Clients.UseNewtonsoft().WithDefaults(settings =>
            {
                // For every client built from these defaults, a redirect from https to http is
                // refused and the Authorization header is not carried to the redirect target.
                settings.Settings.Redirects.AllowSecureToInsecure = false;
                settings.Settings.Redirects.ForwardAuthorizationHeader = false;
                // Each request gets five minutes before it times out.
                settings.WithTimeout(TimeSpan.FromMinutes(5));
            });

            // Configure Serilog
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(
                            Path.Combine(Settings.x.LogPath, "Log_Service_.txt"),
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 14,  // two weeks of log files
                            fileSizeLimitBytes: 1_073_741_824, // 1 GB max per file
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.HumioSink(new HumioSinkConfiguration
                {
                    IngestToken = "<HUMIO_INGEST_TOKEN>",
                    BatchSizeLimit = 50,
                    Period = TimeSpan.FromSeconds(5),
                    Url = "https://cloud.community.humio.com",
                    Tags = new[]
                    {
                        new KeyValuePair<string, string>("application", "NotifyMeWhen.Svc"),
                        new KeyValuePair<string, string>("version", Util.GetAppVersionNumber()),
                        new KeyValuePair<string, string>("machine", Environment.MachineName),
                        new KeyValuePair<string, string>("username", Environment.UserName)
                    }
                })
                .MinimumLevel.Warning()
                .CreateLogger();

            // =====================================================================
            //  Host
            // =====================================================================
            var options = new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null
            };

            // ContentRootPath is the executable's folder only when running as a Windows service; a
            // null value leaves the default content root.
            var builder = WebApplication.CreateBuilder(options);

            // Load configuration
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Settings.x.ConfigsPath)
                .AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: true)
                .Build();

            // The section is read from this file-only configuration, so only the JSON in the
            // Configs folder feeds AppConfiguration; because the file is optional, a missing file
            // yields an empty section.
            var _AppConfigSettings = configuration.GetSection("AppConfiguration");

            // Merging the file configuration into builder.Configuration lets the host and its
            // services read the same values.
            builder.Configuration.AddConfiguration(configuration);

            // Assign settings
            Helpers.AssignSettings_AppConfig(_AppConfigSettings);

            // =====================================================================
            //  Port  (Policy: Try a preferred port; we can fall back if that is used by another application)
            // =====================================================================
            // A port saved in the settings (POST /api/config/port) comes first.
            int[] _ports = Settings.x.ServiceAPIPort > 0 ? [Settings.x.ServiceAPIPort, 62021, 62022] : [62021, 62022];

            // With a saved port of 5000, the candidates are tried as 5000, 62021, 62022 in that
            // order; with no saved port (0 or less), only the two fixed ports are tried; the
            // helper's pick overwrites the setting.
            Settings.x.ServiceAPIPort = Helpers.TryBindToPortWithFallback(_ports);
            // The chosen port is written to the registry before the host exists, and written again
            // after Build with the port the app reports.
            Helpers.SaveServicePortToRegistry(Settings.x.ServiceAPIPort);
            Log.Information($"Service will use port {Settings.x.ServiceAPIPort}");

            // Handle config reload
            // Reapplies the AppConfiguration section to Settings.x whenever the reload token
            // fires.
            ChangeToken.OnChange(configuration.GetReloadToken, () =>
            {
                // The token fires after the JSON file changes because reloadOnChange is set, and
                // OnChange asks for a fresh token each time, so every later change is reapplied
                // too.
                var updatedSettings = configuration.GetSection("AppConfiguration");
                Helpers.AssignSettings_AppConfig(updatedSettings);
            });

            // Add services
            builder.Services.AddOpenApi();
            // Host logging is routed to the static Log.Logger, which is why that logger is built
            // before this call.
            builder.Host.UseSerilog();

            // Configure Kestrel
            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                // Caps open connections and upgraded connections at 100 each.
                serverOptions.Limits.MaxConcurrentConnections = 100;
                serverOptions.Limits.MaxConcurrentUpgradedConnections = 100;
                // Request bodies larger than 1 MB are rejected by Kestrel.
                serverOptions.Limits.MaxRequestBodySize = 1 * 1024 * 1024; // 1MB
                serverOptions.Limits.MaxRequestHeadersTotalSize = 1024 * 10; // 10KB
                serverOptions.Limits.MaxRequestLineSize = 1024 * 8; // 8KB
                serverOptions.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
                serverOptions.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);

                // Kestrel listens on every network interface, not only loopback; limiting callers
                // to the local machine is left to the middleware added after Build.
                serverOptions.Listen(IPAddress.Any, Settings.x.ServiceAPIPort);
            });

            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();

            // Register Quartz services
            builder.Services.AddQuartz("NotifyMeWhen Job Scheduler", q =>
            {
                // The in-memory store keeps no schedule across restarts; the retry job is
                // registered again from this code at each start.
                q.UseSimpleTypeLoader();
                q.UseInMemoryStore();
                q.UseDefaultThreadPool(tp =>
                {
                    // At most 10 jobs run at the same time.
                    tp.MaxConcurrency = 10;
                });

                // Configure job for pending notification retries
                q.ScheduleJob<Jobs.PendingNotificationRetryJob>(trigger => trigger
                    .WithIdentity("PendingNotificationRetry-trigger")
                    .WithSimpleSchedule(x => x
                        .WithInterval(TimeSpan.FromMinutes(2))
                        .RepeatForever())
                    .StartAt(DateTimeOffset.UtcNow.AddMinutes(2))); // this delay allows API to open first
            });

            // Wait for all jobs to complete when stopping
            builder.Services.AddQuartzHostedService(options =>
            {
                // On shutdown the host waits for running jobs to finish instead of cutting them
                // off.
                options.WaitForJobsToComplete = true;
            });

            // =====================================================================
            //  Notification relay  (Wolverine)
            //  Used only when reachable - otherwise the service runs
            //  without it and the notification outbox alone carries the notifications.
            // =====================================================================


            var _mqEndpoints = Settings.x.RabbitMQ_Endpoints
                .Select(e =>
                {
                    // An entry such as "mq1:5673" gives host mq1 and port 5673, while "mq1" or
                    // "mq1:abc" falls back to port 5672, the AMQP default.
                    var parts = e.Split(':');
                    int _port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 5672;
                    return new RabbitMqEndpoint(parts[0], _port, Settings.x.RabbitMQ_UserName, Settings.x.RabbitMQ_Password);
                })
                .ToList();

            // The probe runs synchronously before the host is built because the choice between the
            // full publisher and plain Wolverine is made at registration time; here it is taken
            // once per start.
            bool _relayAvailable = Notifications.NotificationRelay
                .ProbeAsync(_mqEndpoints)
                .GetAwaiter().GetResult();
            if (_relayAvailable)
            {
                builder.Host.ConfigureNotifyMeWhenPublisherFull(_mqEndpoints, typeof(Program).Assembly);
            }
            else
            {
                // Reason is read from the relay class after the probe, so it describes why that
                // probe failed.
                Log.Warning(
                    "Notification relay not used ({Reason}). The service runs without it; notifications are " +
                    "kept and sent after a service start that finds the relay working.",
                    Notifications.NotificationRelay.Reason);
                // Plain UseWolverine keeps Wolverine in the host without the relay endpoint
                // configuration.
                builder.Host.UseWolverine();
            }

            // =====================================================================
            //  Persistence tables + monitoring  (StartStopWatch, Monitors, Watches)
            // =====================================================================
            // Pending notifications outbox (durable store for notifications not yet accepted by any channel)
            Notifications.PendingNotificationStore.EnsureTableCreated();

            // Tables are ensured before the hosted services are registered, so they already exist
            // when those services start inside Run.
            Monitoring.PingMonitorStore.EnsureTableCreated();
            Monitoring.StartStopWatchStore.EnsureTableCreated();
            Watches.WatchStore.EnsureTablesCreated();

            // =====================================================================
            //  Background services
            // =====================================================================
            builder.Services.AddSingleton<Monitoring.PingMonitorHostedService>();
            // Registering the singleton and then resolving it for AddHostedService gives one
            // instance that is both the running background service and injectable elsewhere;
            // AddHostedService<T> alone would not register T for injection.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<Monitoring.PingMonitorHostedService>());

            builder.Services.AddSingleton<Monitoring.StartStopWatchHostedService>();
            builder.Services.AddHostedService(sp => sp.GetRequiredService<Monitoring.StartStopWatchHostedService>());

            // Watches engine (singleton so it is injectable)
            builder.Services.AddSingleton<Watches.WatchEngine>();
            builder.Services.AddHostedService(sp => sp.GetRequiredService<Watches.WatchEngine>());

            // Licensing: gates the monitoring worker.
            Licensing.MonitoringGate.Allowed = Licensing.AppLicense.MonitoringAllowed;
            // The gate is seeded from the license state before any hosted service starts, and the
            // license service is registered after the monitoring workers.
            builder.Services.AddHostedService<Licensing.LicenseHostedService>();

            // =====================================================================
            //  Windows service hosting
            // =====================================================================
            builder.Host.UseWindowsService();

            // No more services can be registered after Build; everything above must already be in
            // place.
            var app = builder.Build();

            // Get actual listening port (in case we fell back to a different port)
            Settings.x.ServiceAPIPort = ServiceHelpers.GetActualListeningPort(app);
            // Saving again keeps the registry in line with the port the built app reports, even if
            // it differs from the earlier pick.
            Helpers.SaveServicePortToRegistry(Settings.x.ServiceAPIPort);

            Log.Information($"Service started successfully on port {Settings.x.ServiceAPIPort}");


            // =====================================================================
            //  API endpoints
            // =====================================================================

            // Local-only restriction (the heartbeat is exempt) and the heartbeat endpoint.
            Endpoints.HeartbeatEndpoints.UseLocalOnlyExceptHeartbeat(app);

            // The local-only middleware is registered before these mappings.
            Endpoints.ConfigurationEndpoints.MapConfigurationEndpoints(app);
            Endpoints.MonitorEndpoints.MapMonitorEndpoints(app);
            Endpoints.WatchEndpoints.MapWatchEndpoints(app);
            Endpoints.DeliveryEndpoints.MapDeliveryEndpoints(app);
            Endpoints.PageWatchEndpoints.MapPageWatchEndpoints(app);
            Endpoints.HeartbeatEndpoints.MapHeartbeatEndpoints(app);
            Endpoints.LicenseEndpoints.MapLicenseEndpoints(app);

            // Middleware
            if (app.Environment.IsDevelopment())
            {
                // The OpenAPI document and Swagger UI are exposed only in the Development
                // environment.
                app.MapOpenApi("/openapi/{documentName}.json");
                app.UseSwagger();
                app.UseSwaggerUI();
            }


            // Start service - Initial database Table Check/Deploy is done here, so LocalDB components are already accessible to clients & services.
            await LocalDBDeploy.CheckDeployLocalDatabase("", true);

            // Run blocks until the host stops; only then does control reach the finally block.
            app.Run();
        }
        catch (Exception ex)
        {
            // Logged at Fatal so it passes the Warning minimum level set on the logger.
            Log.Fatal(ex, "Application terminated unexpectedly");
            Console.WriteLine(ex.ToString());
        }
        finally
        {
            // Clear service port from registry on shutdown
            Helpers.ClearServicePortFromRegistry();
            // CloseAndFlush writes out buffered file events and the batched sink queue before the
            // process exits; it runs after the registry port is cleared.
            Log.CloseAndFlush();
        }
    }
}
