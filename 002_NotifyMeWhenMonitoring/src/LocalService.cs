namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Shared derivations for the one local service: the SPA and the REST API are co-hosted on one
/// Kestrel host and the Reporter runs in the same worker, so CLIs that talk to the API derive the
/// URL from the configured port instead of asking the user for it.
/// </summary>
public static class LocalService
{
    /// <summary>Base URL of the local service on the configured port.</summary>
    public static string BaseUrl(int port) => $"http://127.0.0.1:{port}";
}
