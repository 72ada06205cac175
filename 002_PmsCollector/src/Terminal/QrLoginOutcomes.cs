namespace PmsCollector.Terminal;

/// <summary>
/// The loop resolved with a session (plan 2.2 step 8) — persisted, announced exactly once to the
/// bridge (which fans <c>login.completed</c> out: plan 4.4 same-terminal / 4.5 other-terminal).
/// </summary>
public sealed record QrLoginSignedIn(string ChallengeId, TerminalSessionRecord Session);

/// <summary>
/// The loop ended without ever getting a session: the challenge expired before an approval
/// landed (plan expiry matrix: QR death), the cloud revoked our terminal, or the loop faulted.
/// <c>Reason</c> keeps plan 4.2.2's <c>error.reason</c> vocabulary (<c>expired|revoked|error</c>).
/// </summary>
public sealed record QrLoginFailed(string ChallengeId, string Reason, string? Message);
