/*
 * Entry point of the desktop app: it prepares the per-user data, log and config folders, picks the
 * service port and configures Serilog. It then runs the main form until it closes, logging and
 * showing any exception that escapes the message loop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Humio;
using TelteFen.Tools;

namespace NotifyMeWhen
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Settings.x.ProgramDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotifyMeWhen");
            Settings.x.LogPath = Path.Combine(Settings.x.ProgramDataPath, "Log");
            Settings.x.ConfigsPath = Path.Combine(Settings.x.ProgramDataPath, "Configs");
            // The folders are created before the logger is built because the file sink writes into
            // the Log folder; CreateDirectory does nothing when a folder already exists.
            Directory.CreateDirectory(Settings.x.ProgramDataPath);
            Directory.CreateDirectory(Settings.x.LogPath);
            Directory.CreateDirectory(Settings.x.ConfigsPath);
            // Falls back to port 62021 when the registry lookup yields null.
            Settings.x.ServiceAPIPort = Helpers.GetServicePortFromRegistry() ?? 62021;

            // Log files roll daily, each is capped at 1073741824 bytes (1 GiB), and the newest 14
            // are kept; the Humio sink sends events in batches of up to 50 every 5 seconds.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(
                    Path.Combine(Settings.x.LogPath, "Log_DesktopApp_.txt"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824L,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14)
                .WriteTo.HumioSink(new HumioSinkConfiguration
                {
                    IngestToken = "<humio-ingest-token>",
                    BatchSizeLimit = 50,
                    Period = TimeSpan.FromSeconds(5),
                    Url = "https://cloud.community.humio.com",
                    Tags = new[]
                    {
                        new KeyValuePair<string, string>("application", "NotifyMeWhen.UI"),
                        new KeyValuePair<string, string>("version", Util.GetAppVersionNumber(VersionType.MajorMinorBuild)),
                        new KeyValuePair<string, string>("machine", Environment.MachineName),
                        new KeyValuePair<string, string>("username", Environment.UserName),
                    },
                })
                .MinimumLevel.Warning()
                .CreateLogger();

            try
            {
                Log.Information("NotifyMeWhen DesktopApp starting...");
                ApplicationConfiguration.Initialize();
                Application.Run(new frmMain());
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "DesktopApp terminated unexpectedly");
                MessageBox.Show("An unexpected error occurred:\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Flushing here sends any events still waiting in the Humio batch before the
                // process exits.
                Log.CloseAndFlush();
            }
        }
    }
}
