using System.Net;

namespace PmsCollector.Core;

/// <summary>Which Obtafen deployment the settings point at, for the launch breadcrumb.</summary>
public sealed record ObtafenEnvironment(string Name)
{
    /// <summary>"local" when the ingest API is on this machine, else its host.</summary>
    public static ObtafenEnvironment Current { get; } = For(CollectorSettings.Load().BaseHost);

    private static ObtafenEnvironment For(string host) =>
        new(host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)) ? "local" : host);
}
