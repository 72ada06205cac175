using Microsoft.Web.WebView2.Core;

namespace PmsCollector.Terminal;

/// <summary>
/// Obtafen Terminal's WebView2 plumbing: the local-companion data root and the one shared
/// <see cref="CoreWebView2Environment"/> behind the terminal window.
/// </summary>
internal static class TerminalWebView2
{
    /// <summary>
    /// The companion's own data root, under the user's local application data.
    /// The companion is a local runtime; its data lives with the user.
    /// </summary>
    public static string CompanionDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtafenCompanion");

    /// <summary>
    /// Not locked; the caller is expected to be on the UI thread, where only one call runs at a
    /// time.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// The WebView2 environment for every terminal window in this process.
    /// Windows in one process share it, and the user-data folder it owns may only be created once:
    /// creating a second environment over it raises WebView2Exception.
    ///
    /// If creation faults, the cached task is dropped rather than kept: otherwise one transient
    /// failure would poison Open Obtafen Terminal for the whole process lifetime, every retry rethrowing
    /// the same exception.
    /// </summary>
    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        var cached = _environment;
        // A task that completed successfully is reused for the life of the process; a faulted or
        // cancelled one is dropped so the next call creates a fresh environment.
        if (cached is not null && (cached.IsFaulted || cached.IsCanceled))
            _environment = null;

        return _environment ?? (_environment = CreateAsync());
    }

    private static Task<CoreWebView2Environment> CreateAsync()
    {
        var userData = Path.Combine(CompanionDataRoot, "WebView2");
        Directory.CreateDirectory(userData);
        // A null browser folder selects the installed WebView2 runtime; the user-data folder lives
        // under the companion's data root.
        return CoreWebView2Environment.CreateAsync(null, userData);
    }
}
