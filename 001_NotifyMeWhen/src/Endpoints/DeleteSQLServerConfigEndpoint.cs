/*
 * Maps a DELETE route that removes one row from the local SQLite table SQLServerConfigs by its id.
 * The deleted-row count then becomes a 200 or 404 response, and any exception becomes a 500
 * problem response that carries the exception's message.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using SOLMEVIO.Tools;

namespace NotifyMeWhen.Endpoints;

/// <summary>DELETE /api/config/sqlserver/{id}: removes one saved SQL Server configuration
/// (SQLServerConfigurationService.DeleteConfigurationAsync calls it and reads 200 as deleted).</summary>
public static class DeleteSQLServerConfigEndpoint
{
    public static RouteHandlerBuilder MapDeleteSQLServerConfig(this IEndpointRouteBuilder endpoints)
    {
        return endpoints.MapDelete("/api/config/sqlserver/{id}", DeleteConfiguration)
            .WithName("DeleteSQLServerConfiguration")
            .WithTags("SQL Server Configuration")
            .Produces(200)
            .Produces(404)
            .Produces(500);
    }

    private static async Task<IResult> DeleteConfiguration(string id)
    {
        try
        {
            int deleted;

            // Helpers.dbLock is held for the whole open-delete-close sequence, so no other holder
            // of that lock touches the local database meanwhile. The release sits in finally, so a
            // failing open or command never leaves the lock held.
            await Helpers.dbLock.WaitAsync();
            try
            {
                using var conn = new SqliteConnection(Settings.x.LocalDBConnString(false));
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM SQLServerConfigs WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                // The affected-row count decides the answer. Zero means no row had this id, and
                // any positive count is reported as one success.
                deleted = cmd.ExecuteNonQuery();
            }
            finally
            {
                Helpers.dbLock.Release();
            }

            if (deleted == 0)
            {
                Serilog.Log.Warning("SQL Server configuration not found: {Id}", id);
                return Results.NotFound(new { message = $"Configuration with ID '{id}' not found." });
            }

            Serilog.Log.Information("Deleted SQL Server configuration: {Id}", id);
            return Results.Ok(new { Message = "Deleted." });
        }
        catch (Exception ex)
        {
            // Every failure lands here, from opening the connection to the SQL itself.
            Serilog.Log.Error(ex, "Failed to delete SQL Server configuration {Id}", id);
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to delete configuration"
            );
        }
    }
}
