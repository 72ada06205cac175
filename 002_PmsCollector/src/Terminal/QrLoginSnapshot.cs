namespace PmsCollector.Terminal;

/// <summary>
/// One live challenge's current state — the renderer's <c>session.qrLogin.poll</c> reads it.
/// <c>State</c> is the poll vocabulary: <c>pending|approved|expired|failed</c>.
/// </summary>
public sealed record QrLoginSnapshot(string State, long ExpiresAt, TerminalSessionRecord? Session, string? Message);
