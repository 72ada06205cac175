using System.Text.Json.Serialization;

namespace PmsCollector.Core.Terminal;

/// <summary>POST terminal/login-challenges — mint the QR.</summary>
public sealed record TerminalLoginChallengeRequest([property: JsonPropertyName("machine_label")] string MachineLabel);

/// <summary>The challenge's answer — its id, the payload the QR shows and when it expires.</summary>
public sealed record TerminalLoginChallengeResponse(
    [property: JsonPropertyName("challenge_id")] string ChallengeId,
    [property: JsonPropertyName("qr_payload")] string QrPayload,
    [property: JsonPropertyName("expires_at")] long ExpiresAt
);

/// <summary>The bundle's user object.</summary>
public sealed record TerminalBundleUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("full_name")] string FullName
);

/// <summary>
/// The session bundle a claim hands back. <c>select</c> is kept as the raw element for the caller
/// to read its options from.
/// </summary>
public sealed record TerminalSessionBundleWire(
    [property: JsonPropertyName("auth_token")] string AuthToken,
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("user")] TerminalBundleUser User,
    [property: JsonPropertyName("select")] System.Text.Json.JsonElement Select
);

/// <summary>
/// POST terminal/login-challenges/{id}/claim answer — <c>state</c> says whether the bundle rides in it.
/// </summary>
public sealed record TerminalLoginClaimResponse(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("bundle")] TerminalSessionBundleWire Bundle
);
