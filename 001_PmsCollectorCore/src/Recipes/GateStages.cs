namespace PmsCollector.Core.Recipes;

/// <summary>
/// The wire values of the waiting-on-you states, in one place: the live/startup recipe
/// entries, the agent's own wait words, and the server's wait-stage bank all key off the same
/// strings, and a typo between two of them would fail silently rather than loudly.
///
/// "verifying" is deliberately not here: it belongs to the entry that runs after the operator's
/// OK, which is a different entry point.
/// </summary>
public static class GateStages
{
    /// <summary>Recipe is running; nothing is waiting on the operator.</summary>
    public const string Preparing = "preparing";

    /// <summary>ERP login screen is up; the operator must log in.</summary>
    public const string NeedsLogin = "needs-login";

    /// <summary>Logged in, but the expected desktop/home toolbar is not on screen.</summary>
    public const string NeedsHome = "needs-home";
}
