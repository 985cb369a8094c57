/*
 * Registers a POST endpoint that checks whether posted SQL Server settings can reach a server by
 * running "Select 1" through SQLData.rExecuteScalerAsync_String. The body is read as a JSON
 * dictionary of strings and used to fill a SQLServerConn. Windows authentication first gets a
 * logon token from Util.ImpersonateLogin and passes it with the connection string. SQL
 * authentication puts the login and password on the SQLServerConn instead. Nothing is stored; the
 * outcome is only reported back.
 */
using Flurl.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using NotifyMeWhen;
using Serilog;
using TelteFen.Tools;

namespace NotifyMeWhen
{
    public static class TestSQLServerConfig
    {

        public static RouteHandlerBuilder MapTestSQLServerConfig(this WebApplication app)
        {
            return app.MapPost("/api/config/sqlserver/test", async (HttpContext context) =>
            {               
                // Result stays null unless the scalar query returns a value, and a null after the
                // query is reported as a failed connection.
                string? Result               = null;
                
                try
                {
                    // Read the configuration from the request body
                    var configuration = await context.Request.ReadFromJsonAsync<Dictionary<string, string>>();

                    if (configuration == null)
                    {
                        return Results.BadRequest(new { Error = "Invalid configuration." });
                    }

                    // Any AuthType other than exactly "Windows" (case-sensitive) selects SQL
                    // Server authentication. A missing "SQLServerName" or "AuthType" key makes the
                    // indexer throw KeyNotFoundException, which the catch below turns into a
                    // problem response.
                    SQLServerConn objSQLServerConn = new SQLServerConn
                    {
                        SQLServerName  = configuration["SQLServerName"],
                        AuthenticationType = configuration["AuthType"] == "Windows" ? AuthType.WindowsAccount : AuthType.SQLServerAccount
                    };

                    if (objSQLServerConn.AuthenticationType == AuthType.WindowsAccount)
                    {
                        // Domain is optional and falls back to an empty string, while LoginName
                        // and Password must be present or the indexer throws.
                        var logonToken = Util.ImpersonateLogin(configuration.GetValueOrDefault("Domain") ?? string.Empty, configuration["LoginName"], configuration["Password"]);
                        Result = await SQLData.rExecuteScalerAsync_String(objSQLServerConn.ConnectionString(), "Select 1", logonToken);
                    }
                    else
                    {
                        objSQLServerConn.UserName = configuration["LoginName"];
                        objSQLServerConn.Password = configuration["Password"];
                        Result = await SQLData.rExecuteScalerAsync_String(objSQLServerConn.ConnectionString(), "Select 1");                    
                    }

                    if (Result == null)
                    {
                        return Results.Problem("Failed to connect to SQL Server.");
                    }
                    return Results.Ok(new { Message = "Connection to SQL Server successful." });
                }
                catch (Exception ex)
                {
                    // The exception message is appended to the problem response so the caller sees
                    // why the test failed.
                    Log.Error(ex, "Failed to connect to SQL Server, Test Failed");
                    return Results.Problem("Failed to connect to SQL Server, Test Failed. " + ex.Message);
                }
            })
            .WithName("TestSQLServerConfig")
            .WithTags("Configuration")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest);
        }

    }
}
