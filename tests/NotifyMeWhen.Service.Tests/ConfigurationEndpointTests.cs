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
}
