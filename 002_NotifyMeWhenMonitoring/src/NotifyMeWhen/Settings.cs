using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Serilog;
using System;
using System.ServiceProcess;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Baksteen.Extensions.DeepCopy;

namespace NotifyMeWhen
{
    public static class Settings
    {
       public static AppSettings x = new AppSettings();
    }
    
    public class AppSettings : TelteFen.Tools.BaseSettings
    {
        public int ServiceAPIPort { get; set; }

        static string LocalDBConnConfig_CleanUp = ";Synchronous=Full;Pooling=True;Max Pool Size=100;Cache=Shared;";
        public string LocalDBConnString_CleanUp
        {
            get { return LocalDBString_CleanUp; }
        }

        public string ProgramDataPath { get; set; } = "";
        public string ConfigsPath { get; set; } = "";
        public string LogPath { get; set; } = "";
        public string LocalDatabasePath { get; set; } = "";
        public string DBPath { get { return _DBPath; } }
        public string _DBPath { get
            {
                return Path.Combine(Settings.x.ProgramDataPath, "DB");
            } 
        }
        static string LocalDBConnConfig = "";

        public string LocalDBName { get { return "NotifyMeWhen.db3"; } }
        public string LocalDBFullPath_Name { get { return Path.Combine(DBPath, LocalDBName); } }
        public string LocalDBConnString(bool ReadOnly = false)
        {
            if (ReadOnly) { return LocalDBString_ReadOnly; }
            return LocalDBString;
        }

        public string LocalDBString { get { return ("Data Source=" + LocalDBFullPath_Name + LocalDBConnConfig); } }

        public string LocalDBString_CleanUp { get { return ("Data Source=" + LocalDBFullPath_Name + LocalDBConnConfig_CleanUp); } }

        public string LocalDBString_ReadOnly { get { return LocalDBString + ";Mode=ReadOnly"; } }

        public string emailO365_SenderEmail { get; set; } = "";
        public string emailO365_TenantId { get; set; } = "";
        public string emailO365_ClientId { get; set; } = "";
        public string emailO365_ClientSecret { get; set; } = "";
        public string Teams_TenantId { get; set; } = "";
        public string Teams_ClientId { get; set; } = "";
        public string Teams_ClientSecret { get; set; } = "";

        public string ServiceAPIBaseURL
        {
            get { return (NotifyMeWhen.Monitoring.LocalService.BaseUrl(ServiceAPIPort) + @"/api/"); }
        }

        public List<string> RabbitMQ_Endpoints { get; set; } = new List<string>
        {
            "rabbitmq1.telnorex.net:5672",
            "rabbitmq2.telnorex.net:5672"
        };
        public string RabbitMQ_UserName { get; set; } = "";
        public string RabbitMQ_Password { get; set; } = "";
        public string SqlVersionService_Url { get; set; } = "";
    }


    public static class Helpers
    {
        // Hydrate the typed shared settings from the host config section.
        public static void AssignSettings_AppConfig(IConfigurationSection s)
        {
            Settings.x.ServiceAPIPort = int.TryParse(s["ServiceAPIPort"], out var p) ? p : Settings.x.ServiceAPIPort;
            Settings.x.emailO365_SenderEmail = s["emailO365_SenderEmail"] ?? string.Empty;
            Settings.x.emailO365_TenantId = s["emailO365_TenantId"] ?? string.Empty;
            Settings.x.emailO365_ClientId = s["emailO365_ClientId"] ?? string.Empty;
            Settings.x.emailO365_ClientSecret = s["emailO365_ClientSecret"] ?? string.Empty;
            Settings.x.Teams_TenantId = s["Teams_TenantId"] ?? string.Empty;
            Settings.x.Teams_ClientId = s["Teams_ClientId"] ?? string.Empty;
            Settings.x.Teams_ClientSecret = s["Teams_ClientSecret"] ?? string.Empty;
            var endpoints = s.GetSection("RabbitMQ_Endpoints").Get<List<string>>();
            if (endpoints != null && endpoints.Count > 0)
                Settings.x.RabbitMQ_Endpoints = endpoints;
            Settings.x.RabbitMQ_UserName = s["RabbitMQ_UserName"] ?? Settings.x.RabbitMQ_UserName;
            Settings.x.RabbitMQ_Password = s["RabbitMQ_Password"] ?? Settings.x.RabbitMQ_Password;
            Settings.x.SqlVersionService_Url = s["SqlVersionService_Url"] ?? Settings.x.SqlVersionService_Url;
        }

        public static ConcurrentDictionary<string, string> dicConfig = new ConcurrentDictionary<string, string>();
        public static string ConnectionString = string.Empty;

        public static void LoadSQLConnectionString()
        {
            var builder = new SqlConnectionStringBuilder
            {
                Pooling = true,
                TrustServerCertificate = false, // Validate the server's certificate against the trusted roots
                InitialCatalog = "master", // Set the default database
                IntegratedSecurity = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? true : false), // Use integrated security by default
                UserID = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? string.Empty : dicConfig["SQLServerUser"].ToString()), // Set the SQL Server login credentials
                Password = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? string.Empty : dicConfig["SQLServerPassword"].ToString()),
                DataSource = dicConfig["RestoreSQLServer"].ToString(), // Set the server instance name
                PersistSecurityInfo = true // Ensure the password is saved in the connection string
            };
            ConnectionString = builder.ConnectionString;
        }

        public static async Task ReadConfigFile()
        {
            if (File.Exists("config.json")) { dicConfig = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(await File.ReadAllTextAsync("config.json")) ?? dicConfig; }
            dicConfig.TryAdd("ZipDownloadPath", @"G:\ECWDBFiles\Downloads");
            dicConfig.TryAdd("UnZipPath", @"G:\ECWDBFiles\UnZip");
            dicConfig.TryAdd("ZipFilePrefix", @"db_sytenor_");
            dicConfig.TryAdd("BackUpFilePrefix", @"ECW40Z1");
            dicConfig.TryAdd("DaysToRetainZipFile", @"21");
            dicConfig.TryAdd("RestoreSQLServer", @"sqlserver.example");
            dicConfig.TryAdd("RestoreDatabase", @"MobileDoc");

            dicConfig.TryAdd("SQLServerUser", string.Empty);
            dicConfig.TryAdd("SQLServerPassword", string.Empty);
            dicConfig.TryAdd("SQLAuthType", @"Domain");
            await File.WriteAllTextAsync("config.json", JsonConvert.SerializeObject(dicConfig));
        }

        public static ConcurrentDictionary<DateTime, string> dicStatus = new ConcurrentDictionary<DateTime, string>();
        public static string StatusFilePath(bool bFilenameOnly = false)
        {
            string strRet = @"C:\SOLMEVIO_MD-Restore\Logs\StatusFile.json";
            if (bFilenameOnly == true) { return Path.GetFileName(strRet); }
            else { return strRet; }
        }

        public static async Task LoaddicStatus()
        {
            ConcurrentDictionary<DateTime, string> _dicStatus = new ConcurrentDictionary<DateTime, string>();
            _dicStatus = await ReadStatusFile();

            //This is the only place this object gets updated, otherwise the reference stays the same and updates everywhere
            dicStatus = _dicStatus.DeepCopy();
        }

        public static SemaphoreSlim dbLock = new SemaphoreSlim(1, 1);
        public static async Task<ConcurrentDictionary<DateTime, string>> ReadStatusFile()
        {
            try
            {
                if (File.Exists(StatusFilePath()) == true)
                {
                    return JsonConvert.DeserializeObject<ConcurrentDictionary<DateTime, string>>(await File.ReadAllTextAsync(StatusFilePath()));
                }
                else
                {
                    return new ConcurrentDictionary<DateTime, string>();
                }
            }
            catch { return new ConcurrentDictionary<DateTime, string>(); }
        }

        public static async Task WriteStatusFile()
        {
            try
            {
                await File.WriteAllTextAsync(StatusFilePath(), JsonConvert.SerializeObject(dicStatus, Formatting.Indented));
            }
            catch { }
        }

        public static async Task AddToStatusFile(DateTime logTime, string strText)
        {
            dicStatus.TryAdd(logTime, strText);
            await WriteStatusFile();
        }

        public static bool Start_VIPRSyncSvc(string serviceName)
        {
            ServiceController _service = new ServiceController();

            try
            {
                _service = new ServiceController(serviceName);
                //Do not start if the servicec is disabled
                if (_service.StartType != ServiceStartMode.Disabled)
                {
                    _service.Start();
                    _service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 10));
                }
            }
            catch
            {
            }
            try
            {
                return (_service.Status == ServiceControllerStatus.Running);
            }
            catch
            {
                // A service that isn't installed has no status to read: it isn't running.
                return false;
            }
        }

        public static bool Restart_VIPRSyncSvc(string serviceName)
        {
            ServiceController _service = new ServiceController();

            try
            {
                _service = new ServiceController(serviceName);

                //Do not start if the servicec is disabled
                if (_service.StartType != ServiceStartMode.Disabled)
                {
                    try
                    {
                        _service.Stop();
                        _service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 60));
                    }
                    catch
                    {
                        
                    }
                    _service.Start();
                    _service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 60));
                }
            }
            catch
            {

            }
            try
            {
                return (_service.Status == ServiceControllerStatus.Running);
            }
            catch
            {
                // A service that isn't installed has no status to read: it isn't running.
                return false;
            }
        }

        /// Updates a key inside a specific JSON section of appsettings.{environment}.json
        public static async Task UpdateAppSettingAsync(string environment, string sectionPath, string key, object value)
        {
            string configPath = Path.Combine(Settings.x.ConfigsPath, $"appsettings.{environment}.json");

            if (!File.Exists(configPath))
            {
                Log.Warning($"Configuration file not found: {configPath}");
                throw new FileNotFoundException($"Configuration file not found: {configPath}");
            }

            try
            {
                // Read the current config
                string json = await File.ReadAllTextAsync(configPath);
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);

                // Get the target section
                var section = root.SelectToken(sectionPath) as Newtonsoft.Json.Linq.JObject;

                if (section == null)
                {
                    Log.Warning($"Section '{sectionPath}' not found in {configPath}");
                    throw new InvalidOperationException($"Section '{sectionPath}' not found in configuration file");
                }

                // Update the key
                section[key] = Newtonsoft.Json.Linq.JToken.FromObject(value);

                // Write back with formatting
                await File.WriteAllTextAsync(configPath, root.ToString(Newtonsoft.Json.Formatting.Indented));

                Log.Information($"Updated {sectionPath}.{key} to '{value}' in {configPath}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to update appsettings: {configPath}");
                throw;
            }
        }

    #region Port Registry Management
        /// <summary>
        /// Saves the current service port to Windows Registry for persistence across restarts
        /// </summary>
        public static void SaveServicePortToRegistry(int port)
        {
#if NET
            // .NET has the registry only on Windows; elsewhere the port is not persisted.
            if (!OperatingSystem.IsWindows()) return;
#endif
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NotifyMeWhen"))
                {
                    key.SetValue("ServicePort", port, RegistryValueKind.DWord);
                    key.SetValue("LastUpdated", DateTime.UtcNow.ToBinary(), RegistryValueKind.QWord);
                    key.SetValue("ProcessId", Environment.ProcessId, RegistryValueKind.DWord);
                    key.SetValue("MachineName", Environment.MachineName, RegistryValueKind.String);
                    Log.Information($"Service port {port} saved to registry at HKCU\\SOFTWARE\\NotifyMeWhen");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save service port to registry");
                throw;
            }
        }

        /// <summary>
        /// Retrieves the last bound port from registry if it exists and is recent
        /// </summary>
        public static int? GetServicePortFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\NotifyMeWhen"))
                {
                    if (key != null)
                    {
                        var portValue = key.GetValue("ServicePort");
                        var updateValue = key.GetValue("LastUpdated");

                        if (portValue != null && updateValue != null)
                        {
                            int port = Convert.ToInt32(portValue);
                            var lastUpdated = DateTime.FromBinary(Convert.ToInt64(updateValue));

                            // Only use if recent (within last 10 minutes)
                            if (DateTime.UtcNow - lastUpdated < TimeSpan.FromMinutes(10))
                            {
                                Log.Information($"Found service port {port} from registry (updated {lastUpdated:yyyy-MM-dd HH:mm:ss} UTC)");
                                return port;
                            }
                            else
                            {
                                Log.Warning($"Registry port info is stale (last updated {lastUpdated:yyyy-MM-dd HH:mm:ss} UTC)");
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("Registry key HKCU\\SOFTWARE\\NotifyMeWhen not found");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read service port from registry");
            }

            return null;
        }

        /// <summary>
        /// Clears the service port from Windows Registry
        /// </summary>
        public static void ClearServicePortFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\NotifyMeWhen", writable: true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("ServicePort", throwOnMissingValue: false);
                        key.DeleteValue("LastUpdated", throwOnMissingValue: false);
                        key.DeleteValue("ProcessId", throwOnMissingValue: false);
                        Log.Information("Cleared service port from registry");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to clear service port from registry");
            }
        }
    #endregion

#if NET // net48 has no disposable TcpListener; only the service allocates its port.
    #region Port Allocation
        /// <summary>
        /// Tests if a specific port is available for binding
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            try
            {
                using (var listener = new TcpListener(IPAddress.Any, port))
                {
                    listener.Start();
                    listener.Stop();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to bind to a specific port and returns the actual port bound
        /// </summary>
        public static bool TryBindToPort(int port, out int boundPort)
        {
            boundPort = port;
            try
            {
                using (var listener = new TcpListener(IPAddress.Any, port))
                {
                    listener.Start();
                    // If port 0 was requested, get the actual assigned port
                    if (port == 0)
                    {
                        boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                    }
                    listener.Stop();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to bind to a port and returns the actual port bound, with logging
        /// </summary>
        public static bool TryPortWithLogging(int port, out int boundPort)
        {
            if (TryBindToPort(port, out boundPort))
            {
                if (port == 0)
                {
                    Log.Information($"OS assigned port {boundPort}");
                }
                return true;
            }

            Log.Warning($"Port {port} is already in use or unavailable");
            return false;
        }

        /// <summary>
        /// Tries to bind to the preferred ports in order. First checks registry for previously used port,
        /// then tries your preferred ports, falling back to OS-assigned port if all preferred ports fail.
        /// </summary>
        public static int TryBindToPortWithFallback(int[] preferredPorts)
        {
            // First, check if a previous port was saved in registry
            var registryPort = GetServicePortFromRegistry();
            if (registryPort.HasValue && IsPortAvailable(registryPort.Value))
            {
                Log.Information($"Attempting to reuse previously bound port {registryPort.Value}");
                if (TryPortWithLogging(registryPort.Value, out int boundPort))
                {
                    return boundPort;
                }
            }

            // Then try the preferred ports
            foreach (var port in preferredPorts)
            {
                if (TryPortWithLogging(port, out int boundPort))
                {
                    if (registryPort.HasValue && registryPort.Value != port)
                    {
                        Log.Warning($"Previous port {registryPort.Value} unavailable. Using port {port}");
                    }
                    else
                    {
                        Log.Information($"Successfully bound to preferred port {port}");
                    }
                    return boundPort;
                }
            }

            Log.Warning($"Preferred ports {string.Join(", ", preferredPorts)} are all unavailable. Using OS-assigned port.");

            // Last resort: let OS assign a port
            if (TryPortWithLogging(0, out int osAssignedPort))
            {
                return osAssignedPort;
            }

            throw new InvalidOperationException("Unable to bind to any port. No ports available.");
        }
    #endregion
#endif
    }
}
