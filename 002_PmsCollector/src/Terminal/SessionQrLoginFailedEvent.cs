namespace PmsCollector.Terminal;

/// <summary>
/// Event payload for a QR challenge ending in expired, revoked, or transport error.
/// </summary>
/// <param name="ChallengeId">Challenge identifier supplied by the IPC caller.</param>
/// <param name="Reason">Stable machine label: `expired`, `revoked`, or `error`.</param>
/// <param name="Message">Human-readable detail.</param>
internal sealed record SessionQrLoginFailedEvent(string ChallengeId, string Reason, string Message);
