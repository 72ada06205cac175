using System.Net;

namespace PmsCollector.Core;

/// <summary>Which Obtafen deployment the settings point at, for the launch breadcrumb.</summary>
public sealed record ObtafenEnvironment(string Name)
{
    /// <summary>
    /// "local" when the ingest API is on this machine, else its host. Settings that cannot be read
    /// give "unknown": the launch loads them again inside its crash handling, which reports why.
    /// </summary>
    public static ObtafenEnvironment Current { get; } = Read();

    private static ObtafenEnvironment Read()
    {
        try { return For(CollectorSettings.Load().BaseHost); }
        catch (Exception) { return new("unknown"); }
    }

    private static ObtafenEnvironment For(string host) =>
        new(host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)) ? "local" : host);
}
