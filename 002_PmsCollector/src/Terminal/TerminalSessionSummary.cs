namespace PmsCollector.Terminal;

/// <summary>
/// Display-only view of a saved session for the session picker: identity plus the times that show whether
/// it is fresh or about to lapse. Carries no tokens.
/// </summary>
/// <param name="UserId">Stable user identifier returned by the identity service.</param>
/// <param name="Email">Account email associated with the saved session, or <see langword="null"/>.</param>
/// <param name="FullName">Display name associated with the saved session, or <see langword="null"/>.</param>
/// <param name="SavedAt">Capture timestamp in Unix milliseconds.</param>
/// <param name="ExpiresAt">Session expiry timestamp in Unix milliseconds.</param>
internal sealed record TerminalSessionSummary(
    string UserId,
    string? Email,
    string? FullName,
    long SavedAt,
    long ExpiresAt)
{
    /// <summary>Gets the UI-safe summary projected from one persisted signed-in session.</summary>
    /// <param name="record">Persisted session whose opaque tokens must not cross the UI boundary.</param>
    /// <returns>The display summary for the saved session.</returns>
    public static TerminalSessionSummary From(TerminalSessionRecord record) =>
        new(record.UserId, record.Email, record.FullName, record.SavedAt, record.ExpiresAt);
}
