using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace NotifyMeWhen
{
    /// <summary>
    /// GET /api/config: the service's own configuration, which the app's service discovery reads
    /// (ServiceAPIPort, ProgramDataPath, LogPathFormat, ConfigsPathFormat). Both formats are
    /// string.Format patterns: {0} is the log file's date and the environment name respectively.
    /// </summary>
    public static class GetConfigurationEndpoint
    {
        public static RouteHandlerBuilder MapGetConfiguration(this WebApplication app)
        {
            return app.MapGet("/api/config", () => Results.Ok(new
                {
                    Settings.x.ServiceAPIPort,
                    Settings.x.ProgramDataPath,
                    // Serilog's daily rolling file puts the date (yyyyMMdd) before the extension.
                    LogPathFormat = Path.Combine(Settings.x.LogPath, "Log_Service_{0:yyyyMMdd}.txt"),
                    ConfigsPathFormat = Path.Combine(Settings.x.ConfigsPath, "appsettings.{0}.json"),
                }))
            .WithName("GetConfiguration")
            .WithTags("Configuration")
            .Produces(StatusCodes.Status200OK);
        }
    }
}
