/*
 * Maps GET /api/config/sqlservers/{id}, which looks up one SQLServerConfigs row by Id in the local
 * SQLite database while holding Helpers.dbLock. The query is parameterised, the reader is loaded
 * into a DataTable, and no rows gives 404 while a match gives 200 with the mapped
 * SQLServerConfiguration. Exceptions are logged with the id and returned as a 500 problem
 * response.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using NotifyMeWhen.Models;
using SOLMEVIO.Tools;
using TelteFen.Tools;

namespace NotifyMeWhen.Endpoints;

public static class GetSQLServerConfigByIdEndpoint
{
    public static RouteHandlerBuilder MapGetSQLServerConfigById(this IEndpointRouteBuilder endpoints)
    {
        return endpoints.MapGet("/api/config/sqlservers/{id}", GetConfigurationById)
            .WithName("GetSQLServerConfigurationById")
            .WithTags("SQL Server Configuration")
            .Produces<SQLServerConfiguration>(200)
            .Produces(404)
            .Produces(500);
    }

    private static async Task<IResult> GetConfigurationById(string id)
    {
        try
        {
            SQLServerConfiguration? config = null;

            await Helpers.dbLock.WaitAsync();
            try
            {
                using var conn = new SqliteConnection(Settings.x.LocalDBConnString(true));
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM SQLServerConfigs WHERE Id = @id";
                // The id travels as a parameter rather than in the SQL text; the object cast lets
                // ?? combine the string with DBNull.Value.
                cmd.Parameters.AddWithValue("@id", (object?)id ?? DBNull.Value);
                var dt = new DataTable();
                // The reader is closed as soon as the DataTable is filled, and all later work
                // reads the in-memory rows.
                using (var reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }

                if (dt.Rows.Count == 0)
                {
                    Serilog.Log.Warning("SQL Server configuration not found: {Id}", id);
                    // Returning from inside the try still runs the finally, so the lock is
                    // released on the 404 path too.
                    return Results.NotFound(new { message = $"Configuration with ID '{id}' not found." });
                }

                // If several rows share the id, only the first is used.
                var row = dt.Rows[0];
                config = new SQLServerConfiguration
                {
                    Id = row["Id"]?.ToString() ?? string.Empty,
                    ConfigName = row["ConfigName"]?.ToString() ?? string.Empty,
                    SQLServerName = row["SQLServerName"]?.ToString() ?? string.Empty,
                    AuthType = row["AuthType"]?.ToString() ?? string.Empty,
                    Domain = row["Domain"]?.ToString() ?? string.Empty,
                    LoginName = row["LoginName"]?.ToString() ?? string.Empty,
                    Password = row["Password"]?.ToString() ?? string.Empty
                };
            }
            finally
            {
                Helpers.dbLock.Release();
            }

            Serilog.Log.Information("Retrieved SQL Server configuration: {Id}", id);
            // config is non-null here because the no-row case has already returned.
            return Results.Ok(config);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to retrieve SQL Server configuration {Id}", id);
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to retrieve configuration"
            );
        }
    }
}
