namespace PmsCollector.Terminal;

/// <summary>
/// Event payload for a QR login that persisted one session.
/// </summary>
/// <param name="ChallengeId">Challenge that supplied the tokens.</param>
/// <param name="Session">Tokens of the signed-in session.</param>
internal sealed record SessionSignedInEvent(string ChallengeId, TerminalSessionTokens Session);
