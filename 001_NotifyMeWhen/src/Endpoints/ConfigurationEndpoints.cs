using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using NotifyMeWhen.Models;

namespace NotifyMeWhen.Endpoints;

/// <summary>
/// Configuration endpoints: application configuration (info and port) and
/// SQL Server configurations (get all, get by id, update, delete, test connection).
/// </summary>
public static class ConfigurationEndpoints
{
	/// <summary>
	/// Registers all configuration routes in one call; each Map method adds its own route, so a
	/// duplicate registration would add those routes twice.
	/// </summary>
	public static void MapConfigurationEndpoints(this WebApplication app)
	{
		GetConfigurationEndpoint.MapGetConfiguration(app);
		UpdatePortEndpoint.MapUpdatePort(app);
		UpdateSQLServerConfig.MapUpdateSQLServerConfig(app);
		TestSQLServerConfig.MapTestSQLServerConfig(app);
		GetAllSQLServerConfigsEndpoint.MapGetAllSQLServerConfigs(app);
		GetSQLServerConfigByIdEndpoint.MapGetSQLServerConfigById(app);
		DeleteSQLServerConfigEndpoint.MapDeleteSQLServerConfig(app);
	}
}
