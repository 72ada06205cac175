namespace PmsCollector.Terminal;

/// <summary>
/// The loop resolved with a session — persisted, announced exactly once to the
/// bridge (which fans <c>login.completed</c> out: same-terminal / other-terminal).
/// </summary>
public sealed record QrLoginSignedIn(string ChallengeId, TerminalSessionRecord Session);

/// <summary>
/// The loop ended without ever getting a session: the challenge expired before an approval
/// landed, the cloud revoked our terminal, or the loop faulted.
/// <c>Reason</c> keeps the <c>error.reason</c> vocabulary (<c>expired|revoked|error</c>).
/// </summary>
public sealed record QrLoginFailed(string ChallengeId, string Reason, string? Message);
