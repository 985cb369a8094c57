/*
 * Registers a POST endpoint that inserts or updates a row of the local SQLite table
 * SQLServerConfigs from a JSON dictionary of strings. The request's "Action" value, "new" or
 * "edit", picks the statement. The SQL text is built first, and the command then runs only while
 * Helpers.dbLock is held, so writes through that semaphore happen one at a time. A finally block
 * releases the lock whether the write succeeds or throws. Values are bound from the request by
 * field name, and missing fields are stored as empty strings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NotifyMeWhen;
using Microsoft.AspNetCore.Http.HttpResults;
using Serilog;
using SOLMEVIO.Tools;
using TelteFen.Tools;
using Microsoft.Data.Sqlite;
using System.Text;


namespace NotifyMeWhen
{

    public static class UpdateSQLServerConfig
    {
        public static RouteHandlerBuilder MapUpdateSQLServerConfig(this WebApplication app)
        {
            return app.MapPost("/api/config/sqlserver", async (HttpContext context) =>
            {
                try
                {

                    // Only the branch matching Action fills Query; any other Action returns before
                    // Query is used.
                    StringBuilder Query = new StringBuilder();   


                    var request = await context.Request.ReadFromJsonAsync<Dictionary<string, string>>();

                    if (request == null)
                    {
                        return Results.BadRequest(new { Error = "Invalid configuration." });
                    }

                    // GetValueOrDefault lets a missing ConfigName be rejected as a bad request
                    // instead of throwing.
                    if (string.IsNullOrWhiteSpace(request.GetValueOrDefault("ConfigName")))
                    {
                        return Results.BadRequest(new { Error = "A configuration name is required." });
                    }

                    // The match is exact, so "New" or "EDIT" falls through to the invalid-action
                    // response. A missing Action key throws and reaches the outermost catch.
                    if (request["Action"] == "new")
                    {
                        Query.ClearAppend("Insert Into SQLServerConfigs (ID, ConfigName, SQLServerName, AuthType, Domain, Loginname, Password) Values (");
                        Query.Append("@ConfigID, ");
                        Query.Append("@ConfigurationName, ");
                        Query.Append("@SQLServerName, ");
                        Query.Append("@AuthenticationType, ");
                        Query.Append("@Domain, ");
                        Query.Append("@Username, ");
                        Query.Append("@Password);");

                    }
                    else if (request["Action"] == "edit")
                    {
                        // Id is set to the same @ConfigID used in the Where clause, so a matched
                        // row keeps its Id. When no row matches, ExecuteNonQuery returns without
                        // an error and the response is still "Complete."
                        Query.ClearAppend(" Update SQLServerConfigs Set ");
                        Query.Append("     Id = @ConfigID, ");;
                        Query.Append("     ConfigName = @ConfigurationName, ");
                        Query.Append("     SQLServerName = @SQLServerName, ");
                        Query.Append("     AuthType = @AuthenticationType, ");
                        Query.Append("     Domain = @Domain, ");
                        Query.Append("     LoginName = @Username, ");
                        Query.Append("     Password = @Password ");
                        Query.Append("Where Id = @ConfigID ");

                    }
                    else
                    {
                        return Results.BadRequest(new { Error = "Invalid action specified." });
                    }

                    try
                    {
                        // The wait sits outside the try that holds the finally, so Release runs
                        // only after the lock was actually acquired.
                        await Helpers.dbLock.WaitAsync();

                        try
                        {
                            using (SqliteConnection db = new SqliteConnection(Settings.x.LocalDBConnString(false)))
                            {
                                db.Open();
                                using (SqliteCommand command = db.CreateCommand())
                                {
                                    command.CommandText = Query.ToString();
                                    // The parameters keep the SQL's names; the values come under the model's (SQLServerConfiguration) names the app sends.
                                    foreach (var (key, field) in new[] { ("ConfigID", "Id"), ("ConfigurationName", "ConfigName"), ("SQLServerName", "SQLServerName"), ("AuthenticationType", "AuthType"), ("Domain", "Domain"), ("Username", "LoginName"), ("Password", "Password") })
                                    {
                                        // For example, {"LoginName":"sa"} binds @Username to "sa",
                                        // and a request without "Password" binds @Password to "".
                                        command.Parameters.AddWithValue("@" + key, request.GetValueOrDefault(field) ?? string.Empty);
                                    }
                                    command.ExecuteNonQuery();
                                }
                            }

                            // The logged ConfigID is the request's "Id", the same value bound to
                            // @ConfigID.
                            Log.Information("SQL Server configuration {Action} successful for ConfigID: {ConfigID}", request["Action"], request.GetValueOrDefault("Id"));

                            return Results.Ok(new { Message = "Complete." });

                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Database operation failed for SQL Server configuration");
                            // This returns a 500 carrying the exception message, and the finally
                            // below still releases the lock.
                            return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Insert/Update Failed");
                        }
                        finally
                        {
                            Helpers.dbLock.Release();
                        }

                    }
                    catch (Exception ex)
                    {
                        // This is reached only when waiting on the lock itself throws, so nothing
                        // is released here.
                        Log.Error(ex, "Database operation failed for SQL Server configuration");
                        return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Insert/Update Failed");
                    }

                }
                catch (Exception ex)
                {
                    // This handles failures before the database step, such as an unreadable body
                    // or a missing Action key. Its detail text leaves out the exception message
                    // and points to the logs.
                    Log.Error(ex, "Failed to update SQL Server configuration via API");
                    
                    return Results.Problem(
                        detail: "Failed to update SQL Server configuration. Check service logs for details."
                    );

                }

            })
            .WithName("UpdateSQLServerConfig")
            .WithTags("Configuration")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest);


        }

    }

}
