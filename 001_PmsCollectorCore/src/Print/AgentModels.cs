namespace PmsCollector.Core.Print;

/// <summary>Enroll-exchange request body.</summary>
public sealed record AgentEnrollExchangeRequest(string Code, string MachineName, string Version);

/// <summary>
/// Enroll-exchange response. AgentSecret is the bearer credential.
/// </summary>
public sealed record AgentEnrollExchangeResponse(
    string AgentId,
    string AgentSecret,
    string LocationId,
    string TenantId);

/// <summary>Token request body.</summary>
public sealed record AgentTokenRequest(string AgentId, string AgentSecret);

/// <summary>Token response.</summary>
public sealed record AgentTokenResponse(string Token, long ExpiresAt);

/// <summary>
/// Agent identity block of a printer's reach. WinName is the agent's Windows
/// machine name.
/// </summary>
public sealed record AgentReach(string AgentId, string WinName, string Mode);

/// <summary>Reach block: how PMS can get bytes to a printer.</summary>
public sealed record PrinterReach(AgentReach Agent);

/// <summary>A printer record.</summary>
public sealed record PrinterRecord(
    string Id,
    string Label,
    string Kind,
    string[] Payloads,
    PrinterReach Reach,
    bool IsActive);

/// <summary>
/// The page spec of a printer. Every field is optional.
/// </summary>
public sealed record PageSpec(
    string? Media,
    string? Orientation,
    int? WidthMm,
    int? Columns,
    int? FormLengthLines);
