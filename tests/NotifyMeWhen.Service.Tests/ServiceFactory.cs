using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace NotifyMeWhen.Service.Tests;

/// <summary>The service as Program.Main wires it, on real Kestrel (so it binds the port Program
/// chooses: 62021, 62022 when taken, else one the OS assigns), shared by the "Service" collection.
/// Its own settings file (environment "ServiceTests") points the relay at this machine.</summary>
public sealed class ServiceFactory : WebApplicationFactory<Program>
{
    private const string EnvironmentName = "ServiceTests";

    internal static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NotifyMeWhen", "Configs", $"appsettings.{EnvironmentName}.json");

    public ServiceFactory()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, """{ "AppConfiguration": { "RabbitMQ_Endpoints": [ "localhost:5672" ] } }""");
        UseKestrel();
        StartServer();
        var address = Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    /// <summary>The port Kestrel actually listens on.</summary>
    public int Port { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment(EnvironmentName);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(SettingsFile);
    }

    public HttpClient Client() => new() { BaseAddress = new Uri($"http://localhost:{Port}") };
}

/// <summary>Program.Main and the endpoints share static state (Settings.x), so these tests run one at a time.</summary>
[CollectionDefinition("Service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFactory>;
