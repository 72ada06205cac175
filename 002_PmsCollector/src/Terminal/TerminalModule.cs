using PmsCollector.Core;
using PmsCollector.Core.Print;
using PmsCollector.Editions;
using PmsCollector.Print;

namespace PmsCollector.Terminal;

/// <summary>
/// Obtafen Terminal's composition root. The host builds a module, shows its window, and disposes the module.
///
/// In Terminal mode the printers are the signed-in user's own, enumerated under that Windows user.
/// Enumerating them is a bridge command.
/// </summary>
internal sealed class TerminalModule : IDisposable
{
    private readonly CollectorSettings _settings;
    private readonly Action<string> _status;
    private readonly AgentCredentialStore _credentials;
    private readonly TerminalSessionStore _sessions;
    private readonly QrLoginClient _qrLogin;
    private readonly TerminalBridgeCommands _commands;
    private TerminalWindow? _window;

    public TerminalModule(CollectorSettings settings, Action<string> status)
    {
        _settings = settings;
        _status = status;

        _credentials = new AgentCredentialStore();
        _sessions = new TerminalSessionStore();
        // The credential loader is passed as a method group, so each sign-in reads the current
        // stored credentials rather than a copy taken here.
        _qrLogin = new QrLoginClient(_credentials.Load, _sessions);

        _qrLogin.SignedIn += OnSignedIn;
        _qrLogin.Failed += OnQrLoginFailed;

        _commands = new TerminalBridgeCommands(_credentials, _sessions, _qrLogin, new WindowsPrinterEnumerator());
    }

    /// <summary>Show the terminal window, creating it on first use; activate it if it is already open.</summary>
    public void ShowWindow()
    {
        // Only one terminal window exists at a time; a closed window is disposed and gets replaced
        // by a new one.
        if (_window is not null && !_window.IsDisposed)
        {
            _window.Activate();
            return;
        }

        // The UI directory is resolved on each open, so a changed setting takes effect the next
        // time the window is created.
        _window = new TerminalWindow(
            EmbeddedUi.Resolve(_settings.ResolvedTerminalUiDirectory), _commands, _status);
        _window.Show();
    }

    public void Dispose()
    {
        // Unsubscribed before disposing the client so no late sign-in event reaches a window that
        // is being closed.
        _qrLogin.SignedIn -= OnSignedIn;
        _qrLogin.Failed -= OnQrLoginFailed;
        _qrLogin.Dispose();
        if (_window is not null && !_window.IsDisposed) _window.Close();
        _window = null;
    }

    private void OnSignedIn(QrLoginSignedIn signedIn)
    {
        _status.Invoke($"Terminal sign-in: {signedIn.Session.Email}.");
        // _window may be null or closed; in that case the renderer gets no event, but the status
        // line still records the sign-in.
        _window?.PostBridgeEvent("session.signedIn",
            new SessionSignedInEvent(signedIn.ChallengeId, TerminalSessionTokens.From(signedIn.Session)));
    }

    private void OnQrLoginFailed(QrLoginFailed failed)
    {
        // "expired" gets its own wording; for any other reason the server message is shown when
        // present, otherwise the reason code.
        _status.Invoke(failed.Reason == "expired"
            ? "Terminal QR code expired."
            : $"Terminal QR sign-in failed: {failed.Message ?? failed.Reason}");
        _window?.PostBridgeEvent("session.qrLoginFailed",
            new SessionQrLoginFailedEvent(failed.ChallengeId, failed.Reason, failed.Message));
    }
}
