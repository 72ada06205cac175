// Stand-in for the Obtafen service: the in-memory state the routes in Program.cs share, and the wire records.
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtafenServer;

/// <summary>Everything the stand-in knows; every access holds <see cref="Gate"/>.</summary>
static class S
{
    public static readonly object Gate = new();
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string DataDir = "";
    public static string ReleasesDir = "";

    public static readonly Dictionary<string, bool> MigrationCodes = new(); // code -> used
    public static readonly Dictionary<string, Run> Runs = new();
    public static readonly Dictionary<string, Pairing> Pairings = new();
    public static readonly Dictionary<string, bool> PrintCodes = new(); // code -> used
    public static readonly Dictionary<string, Agent> Agents = new();
    public static readonly Dictionary<string, (string AgentId, long ExpiresAt)> AgentTokens = new();
    public static readonly Dictionary<string, PrinterRecord> Printers = new();
    public static readonly List<Job> Jobs = new();
    public static readonly Dictionary<string, Challenge> Challenges = new();

    public const string LocationId = "loc-stand-in";
    public const string LocationName = "Stand-in shop";
    public const string TenantId = "tenant-stand-in";

    private static readonly byte[] JwtKey = RandomNumberGenerator.GetBytes(32);

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("o");

    public static string NewId(string prefix) =>
        prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>A code a person can type: PREFIX-XXXX-XXXX without look-alike letters.</summary>
    public static string NewCode(string prefix)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var s = new StringBuilder(prefix);
        for (var i = 0; i < 8; i++)
        {
            if (i % 4 == 0) s.Append('-');
            s.Append(letters[RandomNumberGenerator.GetInt32(letters.Length)]);
        }
        return s.ToString();
    }

    /// <summary>HS256 token signed with a key that lives as long as this process.</summary>
    public static string Jwt(object claims)
    {
        var head = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
        var sig = HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(head + "." + body));
        return head + "." + body + "." + Base64Url.EncodeToString(sig);
    }

    public static string Sha256Hex(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    /// <summary>A plain file or folder name: nothing that climbs out of the folder it goes in.</summary>
    public static bool IsPlainName([NotNullWhen(true)] string? name) =>
        !string.IsNullOrWhiteSpace(name) && name is not "." and not ".." && name.IndexOfAny(['/', '\\']) < 0;
}

sealed class Run
{
    public string RunId = "", SessionToken = "", Status = "waiting";
    public DateTimeOffset SessionExpiresAt, CreatedAt, UpdatedAt;
    public DateTimeOffset? LastHeartbeatAt;
    public JsonElement? Collector, Profile, LastHeartbeat, Manifest;
    public readonly Dictionary<string, Slot> Slots = new();
    public readonly Dictionary<string, StoredFile> Files = new();
    public readonly List<RunCommand> Commands = new();
    public (int Files, long Bytes)? ManifestTotals;

    public static Run Create()
    {
        var now = DateTimeOffset.UtcNow;
        var run = new Run
        {
            RunId = S.NewId("run_"), SessionToken = S.NewId("ses_") + S.NewId(""),
            SessionExpiresAt = now.AddHours(24), CreatedAt = now, UpdatedAt = now,
        };
        S.Runs[run.RunId] = run;
        return run;
    }

    /// <summary>What the manifest listed once it is in; until then, what has arrived.</summary>
    public (int Files, long Bytes) Totals =>
        ManifestTotals ?? (Files.Count, Files.Values.Sum(f => f.Bytes));
}

sealed class Pairing
{
    public string Nonce = "";
    public DateTimeOffset ExpiresAt;
    public Run? Run;
}

sealed class Agent
{
    public string AgentId = "", Secret = "", MachineName = "", Version = "";
    public bool Revoked;
    public JsonElement? LastHeartbeat;
}

sealed class Challenge
{
    public string Id = "", AgentId = "", MachineLabel = "";
    public long ExpiresAt;
    public ApproveIn? ApprovedBy;
    public bool Claimed;
}

/// <summary>A queued print job; its properties are the FabricJobRow the agent reads, plus the evidence it sent.</summary>
sealed class Job
{
    public string Id { get; set; } = "";
    public string PrinterId { get; set; } = "";
    public string Ring { get; set; } = "agent";
    public string DocType { get; set; } = "stand-in";
    public string DocRef { get; set; } = "";
    public string PayloadKind { get; set; } = "";
    public string PayloadR2Key { get; set; } = "";
    public PageSpec PageSpec { get; set; } = new(null, null, null, null, null);
    public string State { get; set; } = "queued";
    public string? ClaimedBy { get; set; }
    public string? ClaimKind { get; set; }
    public long? LeaseExpiresAt { get; set; }
    public int Attempts { get; set; }
    public JobCheckpoint Checkpoint { get; set; } = new(0, 0, null);
    public FabricErrorInfo? Error { get; set; }
    public long CreatedAt { get; set; }
    public long ExpiresAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? TerminalAt { get; set; }
    public string? Evidence { get; set; }
}

/// <summary>Release folder names ranked the way the collector ranks versions.</summary>
static class SemVer
{
    public static (int[] Core, string[] Pre)? Parse(string text)
    {
        var v = text.StartsWith('v') || text.StartsWith('V') ? text[1..] : text;
        if (v.IndexOf('+') is var plus and >= 0) v = v[..plus];
        var dash = v.IndexOf('-');
        var pre = dash >= 0 ? v[(dash + 1)..].Split('.') : [];
        var parts = (dash >= 0 ? v[..dash] : v).Split('.');
        if (parts.Length is < 1 or > 3 || (dash >= 0 && v.Length == dash + 1)) return null;
        var core = new int[3];
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], out core[i])) return null;
        if (pre.Any(p => p.Length == 0 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))) return null;
        return (core, pre);
    }

    public static int Compare((int[] Core, string[] Pre) a, (int[] Core, string[] Pre) b)
    {
        for (var i = 0; i < 3; i++)
            if (a.Core[i] != b.Core[i]) return a.Core[i].CompareTo(b.Core[i]);
        // A release ranks above its own prereleases.
        if (a.Pre.Length == 0 || b.Pre.Length == 0) return b.Pre.Length.CompareTo(a.Pre.Length);
        for (var i = 0; i < Math.Min(a.Pre.Length, b.Pre.Length); i++)
        {
            bool an = a.Pre[i].All(char.IsAsciiDigit), bn = b.Pre[i].All(char.IsAsciiDigit);
            var c = an && bn ? long.Parse(a.Pre[i]).CompareTo(long.Parse(b.Pre[i]))
                : an != bn ? (an ? -1 : 1)
                : string.CompareOrdinal(a.Pre[i], b.Pre[i]);
            if (c != 0) return c;
        }
        return a.Pre.Length.CompareTo(b.Pre.Length);
    }
}

// Wire records (JSON camelCase unless named otherwise).
record ErrorBody(string Error, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name);
record Slot(string Name, string ContentType, long Bytes);
record StoredFile(string Name, long Bytes, string Sha256);
record RunCommand(string Id, string Kind, string At, string ByUserId);
record RedeemIn(string? Code, JsonElement? Collector);
record ProfileIn(JsonElement? Profile);
record PresignFileIn(string? Name, string? ContentType, long Bytes);
record PresignIn(List<PresignFileIn>? Files);
record ManifestFileIn(string? Name, long Bytes, string? Sha256);
record EndingIn(string? Kind, string? Message, string? By);
record ManifestIn(List<ManifestFileIn>? Files, EndingIn? Ending);
record CommandIn(string? Kind);
record EnrollIn(string? Code, string? MachineName, string? Version);
record TokenIn(string? AgentId, string? AgentSecret);
record ClaimIn(string[]? PrinterIds, int? Max);
record TransitionIn(string? To, FabricErrorInfo? Error, string? Evidence, JobCheckpoint? Checkpoint);
record PrinterIn(string? AgentId, string? WinName, string? Mode, string[]? Payloads);
record PrintJobIn(string? PrinterId, string? PayloadKind, string? PayloadBase64, PageSpec? PageSpec);
record ChallengeIn([property: JsonPropertyName("machine_label")] string? MachineLabel);
record ApproveIn(string? UserId, string? Email, string? FullName);
record AgentReach(string AgentId, string WinName, string Mode);
record PrinterReach(AgentReach Agent);
record PrinterRecord(string Id, string Label, string Kind, string[] Payloads, PrinterReach Reach, bool IsActive);
record PageSpec(string? Media, string? Orientation, int? WidthMm, int? Columns, int? FormLengthLines);
record JobCheckpoint(int ChunksFlushed, int TotalChunks, int? ProtocolJobId);
record FabricErrorInfo(string Code, string Message);
