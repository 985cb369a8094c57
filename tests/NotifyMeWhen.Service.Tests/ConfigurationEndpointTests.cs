using System.Text.Json;

namespace NotifyMeWhen.Service.Tests;

[Collection("Service")]
public class ConfigurationEndpointTests(ServiceFactory service)
{
    [Fact]
    public async Task Config_answers_the_port_the_service_listens_on()
    {
        using var http = service.Client();

        var config = JsonDocument.Parse(await http.GetStringAsync("/api/config")).RootElement;

        Assert.Equal(service.Port, config.GetProperty("serviceAPIPort").GetInt32());
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NotifyMeWhen"),
            config.GetProperty("programDataPath").GetString());
    }

    /// <summary>Every edit of the settings file while the service runs is applied, not only the first.</summary>
    [Fact]
    public async Task Each_edit_of_the_settings_file_is_applied()
    {
        var original = File.ReadAllText(ServiceFactory.SettingsFile);
        try
        {
            foreach (var sender in new[] { "first@example.com", "second@example.com" })
            {
                File.WriteAllText(ServiceFactory.SettingsFile, original.Replace("\"AppConfiguration\": {", $"\"AppConfiguration\": {{ \"emailO365_SenderEmail\": \"{sender}\","));
                for (var until = DateTime.UtcNow.AddSeconds(10); Settings.x.emailO365_SenderEmail != sender && DateTime.UtcNow < until;) await Task.Delay(100);
                Assert.Equal(sender, Settings.x.emailO365_SenderEmail);
            }
        }
        finally
        {
            File.WriteAllText(ServiceFactory.SettingsFile, original);
        }
    }
}
