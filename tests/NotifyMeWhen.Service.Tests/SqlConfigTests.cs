/*
 * Drives the service's SQL Server configuration endpoints over HTTP with the JSON the app itself
 * posts. Each test makes its own Guid id, so its entries stay apart from whatever else the shared
 * service holds. The tests cover a save, edit, list, load and delete round trip, a refused blank
 * name, and a connection test aimed at a port where nothing answers. Bodies go out with default
 * System.Text.Json options, which keep the PascalCase names as written, while the list and load
 * answers are read back with camelCase names.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace NotifyMeWhen.Service.Tests;

/// <summary>The SQL Server configuration job as the app drives it: the bodies are the app's own
/// wire shape (SQLServerConfigurationService posts the model's PascalCase names).</summary>
[Collection("Service")]
public class SqlConfigTests(ServiceFactory service)
{
    /// <summary>
    /// Default serializer options keep the anonymous type's property names unchanged, and the
    /// content is sent as UTF-8 application/json.
    /// </summary>
    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// A full body with SQL authentication, an empty Domain and a fixed login; only the id, name,
    /// server and Action differ between calls.
    /// </summary>
    private static object Config(string id, string name, string server, string action) => new
    {
        Id = id, ConfigName = name, SQLServerName = server, AuthType = "SQL", Domain = "",
        LoginName = "sa", Password = "pw", Action = action,
    };

    [Fact]
    public async Task Save_new_change_list_load_and_delete()
    {
        using var http = service.Client();
        var id = Guid.NewGuid().ToString();

        // The id is created with Action "new" and then edited twice. The last edit's server, db2,
        // is what the load below must return.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/config/sqlserver", Json(Config(id, "Reports", "db1", "new")))).StatusCode);
        // A body that leaves out the optional Domain is saved too.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/config/sqlserver", Json(new { Id = id, ConfigName = "Reports", SQLServerName = "db1", AuthType = "SQL", LoginName = "sa", Password = "pw", Action = "edit" }))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/config/sqlserver", Json(Config(id, "Reports", "db2", "edit")))).StatusCode);

        var list = JsonDocument.Parse(await http.GetStringAsync("/api/config/sqlservers")).RootElement;
        Assert.Contains(list.EnumerateArray(), c => c.GetProperty("id").GetString() == id && c.GetProperty("configName").GetString() == "Reports");
        var one = JsonDocument.Parse(await http.GetStringAsync($"/api/config/sqlservers/{id}")).RootElement;
        Assert.Equal(("db2", "SQL", "sa"), (one.GetProperty("sqlServerName").GetString(), one.GetProperty("authType").GetString(), one.GetProperty("loginName").GetString()));

        // After the delete, both a load and a second delete of the same id answer 404.
        Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"/api/config/sqlserver/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/config/sqlservers/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/config/sqlserver/{id}")).StatusCode);
    }

    [Fact]
    public async Task An_empty_name_is_refused()
    {
        using var http = service.Client();

        // A name of a single space is refused just like an empty one.
        var answer = await http.PostAsync("/api/config/sqlserver", Json(Config(Guid.NewGuid().ToString(), " ", "db1", "new")));

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Contains("name is required", await answer.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Test_answers_the_connections_own_error()
    {
        using var http = service.Client();

        // Port 1 on this machine: nothing answers there.
        var answer = await http.PostAsync("/api/config/sqlserver/test", Json(Config("", "x", "tcp:127.0.0.1,1", "")));

        // A failed connection comes back as a 500 whose JSON detail carries the SQL client's own
        // error text.
        Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
        var detail = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("detail").GetString();
        Assert.Contains("error occurred while establishing a connection to SQL Server", detail);
    }
}
