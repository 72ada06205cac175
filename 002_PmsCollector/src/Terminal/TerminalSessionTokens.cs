namespace PmsCollector.Terminal;

/// <summary>
/// Opaque bearer tokens for a signed-in PMS session, handed to the engine driver verbatim.
/// </summary>
/// <param name="UserId">Stable user identifier returned by the PMS identity service.</param>
/// <param name="Email">Account email associated with the signed-in user, or <see langword="null"/> when the PMS omits it.</param>
/// <param name="FullName">Display name associated with the signed-in user, or <see langword="null"/> when the PMS omits it.</param>
/// <param name="SessionId">Session identifier, or <see langword="null"/> when absent.</param>
/// <param name="AuthToken">Engine auth header replayed on PMS calls, or <see langword="null"/> when the capture did not include it.</param>
/// <param name="LocationToken">Gateway scope header from the capture template, or <see langword="null"/> when absent.</param>
/// <param name="ExpiresAt">Session expiry timestamp in Unix milliseconds.</param>
/// <param name="SelectJson">Gateway scope payload matching <paramref name="LocationToken"/>, or <see langword="null"/>.</param>
internal sealed record TerminalSessionTokens(
    string UserId,
    string? Email,
    string? FullName,
    string? SessionId,
    string? AuthToken,
    string? LocationToken,
    long ExpiresAt,
    string? SelectJson)
{
    /// <summary>Gets the token projection carried by one persisted signed-in session.</summary>
    /// <param name="record">Persisted session whose token fields should cross the driver boundary verbatim.</param>
    /// <returns>The token projection for driver invocation and sign-in success.</returns>
    public static TerminalSessionTokens From(TerminalSessionRecord record) =>
        new(record.UserId,
            record.Email,
            record.FullName,
            record.SessionId,
            record.AuthToken,
            record.LocationToken,
            record.ExpiresAt,
            record.SelectJson);
}
