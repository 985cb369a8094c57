/*
 * Maps GET /api/config/sqlservers, which reads every row of the SQLServerConfigs table in the
 * local SQLite database, ordered by ConfigName, into SQLServerConfiguration objects. Database
 * access is wrapped in Helpers.dbLock, awaited before the connection opens and released in
 * finally. Any exception, including a failure to open or query, is logged and turned into a 500
 * problem response carrying the exception message.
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

public static class GetAllSQLServerConfigsEndpoint
{
    public static RouteHandlerBuilder MapGetAllSQLServerConfigs(this IEndpointRouteBuilder endpoints)
    {
        return endpoints.MapGet("/api/config/sqlservers", GetAllConfigurations)
            .WithName("GetAllSQLServerConfigurations")
            .WithTags("SQL Server Configuration")
            .Produces<List<SQLServerConfiguration>>(200)
            .Produces(500);
    }

    private static async Task<IResult> GetAllConfigurations()
    {
        try
        {
            var configurations = new List<SQLServerConfiguration>();

            // The same lock guards the by-id lookup, so the two handlers never read at the same
            // time; the finally releases it even when the query throws.
            await Helpers.dbLock.WaitAsync();
            try
            {
                // The using disposes the connection at the end of the inner try, before the lock
                // is released.
                using var conn = new SqliteConnection(Settings.x.LocalDBConnString(true));
                conn.Open();
                var query = "SELECT * FROM SQLServerConfigs ORDER BY ConfigName";
                var dt = SQLDataMSLite.GetDataTable(conn, query);

                foreach (DataRow row in dt.Rows)
                {
                    // ToString on a DBNull column yields an empty string, so ?? only covers a true
                    // null; a column missing from the table throws here and becomes the 500
                    // response.
                    configurations.Add(new SQLServerConfiguration
                    {
                        Id = row["Id"]?.ToString() ?? string.Empty,
                        ConfigName = row["ConfigName"]?.ToString() ?? string.Empty,
                        SQLServerName = row["SQLServerName"]?.ToString() ?? string.Empty,
                        AuthType = row["AuthType"]?.ToString() ?? string.Empty,
                        Domain = row["Domain"]?.ToString() ?? string.Empty,
                        LoginName = row["LoginName"]?.ToString() ?? string.Empty,
                        Password = row["Password"]?.ToString() ?? string.Empty
                    });
                }
            }
            finally
            {
                Helpers.dbLock.Release();
            }

            // Logged after the lock is released, so logging does not extend the time it is held.
            Serilog.Log.Information("Retrieved {Count} SQL Server configurations", configurations.Count);
            return Results.Ok(configurations);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to retrieve SQL Server configurations");
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to retrieve configurations"
            );
        }
    }
}
