using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using NotifyMeWhen;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;


namespace NotifyMeWhen
{
    /// <summary>
    /// Request model for updating ServiceAPIPort
    /// </summary>
    public record PortUpdateRequest(int NewPort);

    /// <summary>
    /// Endpoint to update the ServiceAPIPort in appsettings.json.
    /// Changes take effect after restarting the service.
    /// </summary>
    public static class UpdatePortEndpoint
    {
        public static RouteHandlerBuilder MapUpdatePort(this WebApplication app)
        {
            return app.MapPost("/api/config/port", async (HttpContext context) =>
            {
                try
                {
                    var request = await context.Request.ReadFromJsonAsync<PortUpdateRequest>();

                    // Accepted range is 1024 to 65535 inclusive; a null body is rejected the same
                    // way.
                    if (request == null || request.NewPort < 1024 || request.NewPort > 65535)
                    {
                        return Results.BadRequest(new { Error = "Invalid port number. Must be between 1024 and 65535." });
                    }

                    int currentPort = Settings.x.ServiceAPIPort;

                    // Asking for the current port writes nothing and schedules no restart.
                    if (request.NewPort == currentPort)
                    {
                        return Results.Ok(new
                        {
                            Message = "Port is already set to the requested value.",
                            CurrentPort = currentPort
                        });
                    }

                    // Update appsettings.json file
                    var environment = context.RequestServices.GetRequiredService<IWebHostEnvironment>();
                    string environmentName = environment.EnvironmentName;
 
                    // The file is saved before the restart is scheduled, so the new process starts
                    // with the new port.
                    await Helpers.UpdateAppSettingAsync(environmentName, "AppConfiguration", "ServiceAPIPort",  request.NewPort);

                    Log.Warning($"Port change requested via API: {currentPort} -> {request.NewPort}");

                    // Fire-and-forget: the OK below goes out before the delay ends. The "5
                    // seconds" in the message must match the delay in RestartSoon.
                    RestartSoon(context.RequestServices.GetRequiredService<IHostApplicationLifetime>());

                    return Results.Ok(new
                    {
                        Message = $"Port change from {currentPort} to {request.NewPort} saved. Service will restart in 5 seconds...",
                        CurrentPort = currentPort,
                        NewPort = request.NewPort,
                        RestartDelay = "5 seconds"
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to update ServiceAPIPort via API");
                    
                    // The caller gets a generic detail; the cause is only in the log.
                    return Results.Problem(
                        detail: "Failed to update port configuration. Check service logs for details."
                    );
                }
            })
            .WithName("UpdatePort")
            .WithTags("Configuration")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest);
        }

        /// <summary>
        /// The restart the answer announces: after 5 seconds a fresh copy of this process (same
        /// command line, same environment) starts and binds the saved port, then this one stops.
        /// </summary>
        private static void RestartSoon(IHostApplicationLifetime lifetime) => _ = Task.Run(async () =>
        {
            // The delay gives the OK response time to reach the caller before this process stops.
            await Task.Delay(TimeSpan.FromSeconds(5));
            try
            {
                // Under the dotnet host the first argument is the service's own dll, which the new
                // copy needs too; an app host is the program itself.
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
                // With an app host, for example args [program, "--urls", "x"], Skip(1) passes only
                // "--urls x". Under dotnet nothing is skipped.
                bool dotnetHost = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet";
                foreach (var arg in Environment.GetCommandLineArgs().Skip(dotnetHost ? 0 : 1))
                    start.ArgumentList.Add(arg);
                // The new copy starts while this one still runs. It binds the new port, so the two
                // do not compete for the old one.
                System.Diagnostics.Process.Start(start);
                Log.Warning("Service restarting on the new port");
                lifetime.StopApplication();
            }
            catch (Exception ex)
            {
                // This copy keeps running on the old port; the saved one applies at the next start.
                Log.Error(ex, "Could not start the service again on the new port");
            }
        });
    }
}
