namespace PmsCollector.Terminal;

/// <summary>
/// Result of polling one QR challenge to a terminal state. Holds the persisted session on success.
/// </summary>
/// <param name="State">Terminal state of the challenge.</param>
/// <param name="ExpiresAt">Challenge expiry when unresolved.</param>
/// <param name="Session">The persisted session, when the sign-in succeeded.</param>
/// <param name="Message">Failure text for failed states.</param>
internal sealed record QrLoginPollResult(string State, long? ExpiresAt, TerminalSessionTokens? Session, string Message);
