using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PmsCollector.Editions;

namespace PmsCollector.Terminal;

/// <summary>
/// The Obtafen Terminal window: a <c>Form</c> holding one <see cref="WebView2"/> control, hosting the
/// bundled terminal UI at <c>https://terminal.obtafen/</c>.
///
/// Ingress goes through a virtual host mapping onto the resolved bundle directory — never
/// <c>NavigateToString</c>, which caps content at 2 MB.
/// </summary>
internal sealed class TerminalWindow : Form
{
    // CrashLoopWindow: 3 failures inside it means the page itself is crashing, and reloading it would
    // replace a visible error with an identical one, so recovery stops reloading and shows the error
    // panel instead.
    private static readonly TimeSpan CrashLoopWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Example: crashes at 0:00, 0:50 and 1:40 reach the threshold; if the third came at 2:10, the
    /// first would already be pruned and the count stays at 2.
    /// </summary>
    private const int CrashLoopThreshold = 3;

    /// <summary>The virtual host the UI is served from. Chosen so origin trust can be asserted on a
    /// stable, project-owned name rather than a path.</summary>
    public const string VirtualHost = "terminal.obtafen";

    private readonly string _uiDirectory;
    private readonly TerminalBridgeCommands _commands;
    private readonly Action<string> _status;
    /// <summary>
    /// Timestamps of recent display failures; only this window's UI thread touches the list, and
    /// 'Try again' empties it.
    /// </summary>
    private readonly List<DateTimeOffset> _failures = new();

    private WebView2? _webView;
    private TerminalBridgeHost? _bridge;
    private Panel? _errorPanel;

    public TerminalWindow(string uiDirectory, TerminalBridgeCommands commands, Action<string> status)
    {
        _uiDirectory = uiDirectory;
        _commands = commands;
        _status = status;

        Text = "Obtafen Terminal";
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        // Initialization waits for Load so the window has a handle, which BeginInvoke and the
        // WebView2 control both need.
        Load += async (_, _) => await InitializeWebViewAsync();
        FormClosed += (_, _) => TearDownWebView();
    }

    /// <summary>Push an event to the renderer. Safe from any thread.</summary>
    public void PostBridgeEvent(string name, object payload) => _bridge?.PostEvent(name, payload);

    private async Task InitializeWebViewAsync()
    {
        // Removes any notice or error from a previous attempt, because this method also runs on
        // retry and on browser restart.
        HideErrorPanel();

        // The bundle is checked before the runtime: a packaging fault is not fixable by
        // reinstalling WebView2.
        if (!File.Exists(Path.Combine(_uiDirectory, "index.html")))
        {
            ShowErrorPanel("The terminal UI bundle is missing.\n" +
                           "Expected an index.html in:\n" + _uiDirectory);
            return;
        }

        if (!WebView2Runtime.IsInstalled())
        {
            ShowNotice("Setting up the terminal display for the first time…");
            var installed = await WebView2Runtime.EnsureInstalledAsync(
                message =>
                {
                    _status(message);
                    // The progress callback may run off the UI thread, so the panel update is
                    // marshalled; the status callback is called directly.
                    if (!IsDisposed) BeginInvoke(() => ShowNotice(message));
                },
                CancellationToken.None);

            // The user may close the window during a long install; after that no control may be
            // touched.
            if (IsDisposed) return;

            if (!installed)
            {
                ShowErrorPanel("Obtafen couldn't install the Windows component the terminal needs " +
                               "(Microsoft Edge WebView2).\nInstall it from " +
                               "https://developer.microsoft.com/microsoft-edge/webview2 and try again.");
                return;
            }

            HideErrorPanel();
        }

        try
        {
            var environment = await TerminalWebView2.GetEnvironmentAsync();
            // Re-checked after each await, since the form can close while the environment or core
            // is still being created.
            if (IsDisposed) return;

            var webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);
            _webView = webView;

            // The core is created before the host mapping and the handlers are attached, because
            // CoreWebView2 stays null until this call finishes.
            await webView.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;

            var core = webView.CoreWebView2;
            // Deny stops pages from other origins fetching bundle files; the bundle itself, on the
            // virtual host, can still read them.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, _uiDirectory, CoreWebView2HostResourceAccessKind.Deny);

            ConfigureSettings(core.Settings);

            core.ProcessFailed += OnProcessFailed;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;

            // The bridge host is created before Navigate so its message handler is in place before
            // the page's scripts run.
            _bridge = new TerminalBridgeHost(core, _commands, this, VirtualHost);
            core.Navigate($"https://{VirtualHost}/index.html");

            _status("Terminal window open.");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowErrorPanel("The WebView2 runtime on this PC is not usable.\n" +
                           "Install 'Microsoft Edge WebView2 Runtime' from " +
                           "https://developer.microsoft.com/microsoft-edge/webview2, then try again.");
        }
        catch (Exception ex)
        {
            ShowErrorPanel("The terminal display could not start:\n" + ex.Message);
        }
    }

    private static void ConfigureSettings(CoreWebView2Settings settings)
    {
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // Dev tools would let anyone at the terminal inspect and drive the page.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
    }

    // The terminal only ever loads its own bundle. Anything else is cancelled before it
    // loads, so the WebView2 bridge is never reachable from a foreign origin.
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!IsBundleUri(e.Uri)) e.Cancel = true;
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No pop-ups from the terminal.
        e.Handled = true;
    }

    private static bool IsBundleUri(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && parsed.Scheme == Uri.UriSchemeHttps
        && string.Equals(parsed.Host, VirtualHost, StringComparison.OrdinalIgnoreCase);

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Other failure kinds, such as frame or utility process exits, leave the page running and
        // are ignored.
        if (e.ProcessFailedKind is not (
                CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))
            return;

        var now = DateTimeOffset.UtcNow;
        _failures.Add(now);
        // Pruning happens after the add, so the current failure always counts toward the
        // threshold.
        _failures.RemoveAll(t => now - t > CrashLoopWindow);

        if (_failures.Count >= CrashLoopThreshold)
        {
            // Crash-loop: stop reloading a page that is itself crashing.
            _status("Terminal display crashed repeatedly.");
            // Failure events can arrive mid-callback, so teardown is queued and never done inside
            // the WebView2 event.
            BeginInvoke(() =>
            {
                TearDownWebView();
                ShowErrorPanel(
                    "The terminal display crashed repeatedly.\n" +
                    "Press 'Try again' — if this keeps happening, restart the PC or contact Obtafen support.");
            });
            return;
        }

        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // The whole browser is gone, not just one page: rebuild the view and navigate again.
            _status("Terminal display restarting…");
            // An Action, not a Func<Task>: a failure in it must reach the crash handler, not be lost
            // in a task nobody awaits.
            BeginInvoke(new Action(async () =>
            {
                TearDownWebView();
                // Rebuilds a new control on the shared environment; if that environment task
                // faulted, GetEnvironmentAsync creates a new one.
                await InitializeWebViewAsync();
            }));
        }
        else
        {
            _status("Terminal display reloading…");
            BeginInvoke(() => _webView?.CoreWebView2?.Reload());
        }
    }

    private void TearDownWebView()
    {
        // The bridge goes first so no message is posted to a core that is being disposed.
        _bridge?.Dispose();
        _bridge = null;

        var webView = _webView;
        _webView = null;
        if (webView is null) return;

        try
        {
            // CoreWebView2 can be null if initialization never finished, and it can throw once the
            // browser has exited.
            if (webView.CoreWebView2 is { } core)
            {
                core.ProcessFailed -= OnProcessFailed;
                core.NavigationStarting -= OnNavigationStarting;
                core.NewWindowRequested -= OnNewWindowRequested;
            }
        }
        catch (Exception) { /* already gone */ }

        Controls.Remove(webView);
        webView.Dispose();
    }

    // ------------------------------------------------------------------
    // In-window notices
    // ------------------------------------------------------------------

    private void ShowNotice(string message)
    {
        // Shares the _errorPanel slot with the error view, so a notice and an error panel never
        // stack.
        if (IsDisposed) return;
        HideErrorPanel();
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(new Label
        {
            Text = message,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 12f),
        });
        Controls.Add(panel);
        panel.BringToFront();
        _errorPanel = panel;
    }

    private void ShowErrorPanel(string message)
    {
        if (IsDisposed) return;
        // The web view is removed before the error is shown so a broken page cannot sit beneath
        // the panel or keep firing events.
        TearDownWebView();
        HideErrorPanel();

        var panel = new Panel { Dock = DockStyle.Fill };

        // 'Try again' re-runs initialization.
        var label = new Label
        {
            Text = message,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 12f),
        };
        var retry = new Button
        {
            Text = "Try again",
            Size = new Size(160, 36),
            Top = 16,
        };
        retry.Click += async (_, _) =>
        {
            // Clearing the history means a manual retry starts a fresh crash-loop count instead of
            // failing on its next crash.
            _failures.Clear();
            await InitializeWebViewAsync();
        };
        var buttonRow = new Panel { Dock = DockStyle.Bottom, Height = 80 };
        buttonRow.Controls.Add(retry);
        buttonRow.Resize += (_, _) => retry.Left = (buttonRow.Width - retry.Width) / 2;
        // Also centred once now, because the Resize handler does not fire until layout gives the
        // row its width.
        retry.Left = (buttonRow.Width - retry.Width) / 2;

        panel.Controls.Add(label);
        panel.Controls.Add(buttonRow);
        Controls.Add(panel);
        panel.BringToFront();
        _errorPanel = panel;
    }

    private void HideErrorPanel()
    {
        if (_errorPanel is null) return;
        Controls.Remove(_errorPanel);
        _errorPanel.Dispose();
        _errorPanel = null;
    }
}
