using System.Text.Json;

namespace PmsCollector.Core.Print;

/// <summary>
/// The agent's saved identity, kept under the collector's own root so a restart
/// does not re-enrol.
/// </summary>
public sealed class AgentCredentialStore
{
    private readonly string _path;

    /// <param name="directory">Override for tests; defaults to the collector root.</param>
    public AgentCredentialStore(string? directory = null)
    {
        var dir = directory ?? CollectorPaths.Root;
        // Created up front so Save never fails on a missing folder.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "print-agent.json");
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so saved files must keep that
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The saved credential, or null when this machine has not enrolled.</summary>
    public AgentCredential? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            // Only JsonException is caught, so a file that cannot be read still throws; a file
            // holding the JSON literal null also yields null.
            return JsonSerializer.Deserialize<AgentCredential>(File.ReadAllText(_path), Json);
        }
        catch (JsonException)
        {
            // A corrupt credential is treated as unenrolled so the agent asks for a fresh code.
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file; the stored secret is written as plain indented JSON.
    /// </summary>
    public void Save(AgentCredential credential) =>
        File.WriteAllText(_path, JsonSerializer.Serialize(credential, Json));

    /// <summary>Forget the enrolment, e.g. after the agent is revoked centrally.</summary>
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
