/*
 * Wraps the local service's REST endpoints for saved SQL Server configurations: listing, fetching
 * one by id, saving, testing a connection and deleting. Each method first asks
 * ServiceApiClient.DiscoverServiceUrlAsync for the service base URL, appends "/api/" and a path
 * segment, then calls the endpoint through Flurl. The two load methods turn failures into
 * ApplicationException, except a 404 on a single id, which yields null. Save and delete disable
 * Flurl's status-code exceptions, so a non-200 reply returns false while transport errors still
 * throw. The connection test never throws and reports failure in its result tuple.
 */
using System.Net.Http;
using Flurl;
using Flurl.Http;
using NotifyMeWhen.Models;
using Serilog;

namespace NotifyMeWhen.Services;

public static class SQLServerConfigurationService
{
  public static async Task<List<SQLServerConfiguration>> LoadAllConfigurationsAsync()
  {
    try
    {
      // The base URL is looked up again on every call, so the inner await must finish before the
      // path can be built.
      var configurations = await (await NotifyMeWhen.UI.ServiceApiClient.DiscoverServiceUrlAsync() + "/api/")
        .AppendPathSegment("config/sqlservers")
        .GetJsonAsync<List<SQLServerConfiguration>>();

      Log.Information("Loaded {Count} SQL Server configurations", configurations.Count);
      return configurations;
    }
    catch (FlurlHttpException ex)
    {
      Log.Error(ex, "Failed to load SQL Server configurations from service");
      // Flurl failures carry the HTTP error text, which is kept in the message; other exceptions
      // get the generic "service not running" text below.
      throw new ApplicationException("Failed to load configurations: " + ex.Message, ex);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Unexpected error loading SQL Server configurations");
      throw new ApplicationException("Failed to connect to service. Please ensure the service is running.", ex);
    }
  }

  public static async Task<SQLServerConfiguration?> LoadConfigurationByIdAsync(string configId)
  {
    try
    {
      var config = await (await NotifyMeWhen.UI.ServiceApiClient.DiscoverServiceUrlAsync() + "/api/")
        .AppendPathSegment($"config/sqlservers/{configId}")
        .GetJsonAsync<SQLServerConfiguration>();

      Log.Information("Loaded SQL Server configuration: {Id}", configId);
      return config;
    }
    catch (FlurlHttpException ex) when (ex.StatusCode == 404)
    {
      // Only a 404 is treated as "no such configuration" and returns null; every other HTTP error
      // is rethrown as ApplicationException.
      Log.Warning("SQL Server configuration not found: {Id}", configId);
      return null;
    }
    catch (FlurlHttpException ex)
    {
      Log.Error(ex, "Failed to load SQL Server configuration {Id}", configId);
      throw new ApplicationException("Failed to load configuration: " + ex.Message, ex);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Unexpected error loading SQL Server configuration {Id}", configId);
      throw new ApplicationException("Failed to connect to service.", ex);
    }
  }

  public static async Task<bool> SaveConfigurationAsync(SQLServerConfiguration config, bool isNew)
  {
    try
    {
      // AllowAnyHttpStatus stops Flurl from throwing on error codes, so the status check below
      // decides the result. Action is derived from isNew, for example isNew=false sends "edit".
      var response = await (await NotifyMeWhen.UI.ServiceApiClient.DiscoverServiceUrlAsync() + "/api/")
        .AppendPathSegment("config/sqlserver")
        .AllowAnyHttpStatus()
        .PostJsonAsync(new
        {
          Id = config.Id,
          ConfigName = config.ConfigName,
          SQLServerName = config.SQLServerName,
          AuthType = config.AuthType,
          Domain = config.Domain,
          LoginName = config.LoginName,
          Password = config.Password,
          Action = isNew ? "new" : "edit"
        });

      // Only exactly 200 counts as success, so a 201 or 204 reply would return false.
      if (response.StatusCode == 200)
      {
        Log.Information("SQL Server configuration saved: {Id} ({Action})", config.Id, isNew ? "new" : "edit");
        return true;
      }

      Log.Warning("Failed to save SQL Server configuration. Status: {Status}", response.StatusCode);
      return false;
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error saving SQL Server configuration");
      // A network failure or an unreachable service lands here, unlike a rejected save, which
      // returns false.
      throw new ApplicationException("Failed to save configuration: " + ex.Message, ex);
    }
  }

  public static async Task<(bool success, string? error)> TestConnectionAsync(SQLServerConfiguration config)
  {
    try
    {
      // The test payload carries no Id, so an unsaved configuration can be tested.
      var response = await (await NotifyMeWhen.UI.ServiceApiClient.DiscoverServiceUrlAsync() + "/api/")
        .AppendPathSegment("config/sqlserver/test")
        .AllowAnyHttpStatus()
        .PostJsonAsync(new
        {
          ConfigName = config.ConfigName,
          SQLServerName = config.SQLServerName,
          AuthType = config.AuthType,
          LoginName = config.LoginName,
          Password = config.Password,
          Domain = config.Domain
        });

      if (response.StatusCode == 200)
      {
        Log.Information("SQL Server connection test successful: {Server}", config.SQLServerName);
        return (true, null);
      }

      var body = await response.GetStringAsync();
      // ExtractError tries to pull a message out of the reply body; when it returns null, the raw
      // body is shown as the error.
      var error = NotifyMeWhen.UI.ServiceApiClient.ExtractError(body) ?? body;
      Log.Warning("SQL Server connection test failed: {Server}. Error: {Error}", config.SQLServerName, error);
      return (false, error);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error testing SQL Server connection");
      // Exceptions are folded into the result, so callers only need to check the success flag.
      return (false, "Connection test failed: " + ex.Message);
    }
  }

  public static async Task<bool> DeleteConfigurationAsync(string configId)
  {
    try
    {
      var response = await (await NotifyMeWhen.UI.ServiceApiClient.DiscoverServiceUrlAsync() + "/api/")
        .AppendPathSegment($"config/sqlserver/{configId}")
        .AllowAnyHttpStatus()
        .DeleteAsync();

      if (response.StatusCode == 200)
      {
        Log.Information("SQL Server configuration deleted: {Id}", configId);
        return true;
      }

      // The status code is not logged here, unlike a failed save.
      Log.Warning("Failed to delete SQL Server configuration: {Id}", configId);
      return false;
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error deleting SQL Server configuration {Id}", configId);
      throw new ApplicationException("Failed to delete configuration: " + ex.Message, ex);
    }
  }
}
