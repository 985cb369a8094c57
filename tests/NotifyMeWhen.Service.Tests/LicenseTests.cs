using System.Net;
using System.Text;
using System.Text.Json;

namespace NotifyMeWhen.Service.Tests;

/// <summary>The licence screen's calls (the app's ServiceLicenseAdapter bodies): the status under
/// the names the screen reads, and every verb refused by the licence stand-in with its message.</summary>
[Collection("Service")]
public class LicenseTests(ServiceFactory service)
{
    [Fact]
    public async Task Status_is_not_licensed()
    {
        using var http = service.Client();

        var status = JsonDocument.Parse(await http.GetStringAsync("/api/license/status")).RootElement;

        Assert.False(status.GetProperty("allowed").GetBoolean());
        Assert.Equal("NotLicensed", status.GetProperty("screen").GetString());
        Assert.StartsWith("Not licensed", status.GetProperty("statusText").GetString());
        Assert.Equal(Environment.MachineName, status.GetProperty("computerName").GetString());
    }

    [Theory]
    [InlineData("/api/license/activate", """{"licenseKey":"MADE-UP-KEY","email":"me@example.com"}""", "Activation failed.")]
    [InlineData("/api/license/import", """{"content":"not a licence"}""", "The licence file was not accepted.")]
    [InlineData("/api/license/trial", """{"email":"me@example.com"}""", "The free trial could not be started.")]
    public async Task Verbs_are_refused_with_the_stand_ins_message(string path, string body, string message)
    {
        using var http = service.Client();

        var answer = await http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.StartsWith(message, JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
        Assert.False(JsonDocument.Parse(await http.GetStringAsync("/api/license/status")).RootElement.GetProperty("allowed").GetBoolean());
    }
}
