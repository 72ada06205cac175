using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace PmsCollector.Terminal;

/// <summary>
/// The C# half of the two-way bridge between the terminal UI in WebView2 and the companion.
///
/// Inbound: WebView2 posts a message -> <see cref="OnWebMessageReceived"/> checks the envelope, trusts
/// the origin, and dispatches to <see cref="TerminalBridgeCommands"/>, which sends exactly
/// one reply back over the same channel.
///
/// Outbound: <see cref="PostEvent"/> pushes an event to the renderer (for events that belong to no
/// single request, e.g. a printer list changing). Safe to call from any thread.
///
/// COM-reentrancy: handlers `await` the command, so the bridge never blocks on a WebView2 operation.
/// </summary>
internal sealed class TerminalBridgeHost : IDisposable
{
    // Known before navigation, so it is captured here rather than read from CoreWebView2.Source inside
    // the handler: that would allocate a Uri per bridge call, and would silently fail if the page
    // navigated. The UI is served from exactly one host, so matching on it is complete — unlike the
    // scheme, which a WebView2 virtual host reports as http or https depending on version and settings.
    private readonly CoreWebView2 _core;
    /// <summary>
    /// Set once in the constructor and never replaced; a fresh bridge host is built whenever the
    /// window rebuilds its view.
    /// </summary>
    private readonly TerminalBridgeCommands _commands;
    private readonly Control _marshal;
    private readonly string _virtualHost;
    /// <summary>
    /// Cancelled on dispose so in-flight handlers see the token and end with a host_error reply
    /// rather than running on after teardown.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    public TerminalBridgeHost(CoreWebView2 core, TerminalBridgeCommands commands, Control marshal, string virtualHost)
    {
        _core = core;
        _commands = commands;
        _marshal = marshal;
        _virtualHost = virtualHost;
        // Subscribed in the constructor, before the window navigates, so no message from the first
        // page load is missed.
        _core.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>Push an event to the terminal renderer. May be called from any thread.</summary>
    public void PostEvent(string name, object payload) => Post(new BridgeEventWire(name, payload));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        try { _core.WebMessageReceived -= OnWebMessageReceived; }
        catch (Exception) { /* the core may already be gone */ }
    }

    /// <summary>
    /// async void is required by the event signature; every exception is caught below, because one
    /// escaping here would reach the UI thread unobserved.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Checked before parsing so untrusted documents cost nothing and get no reply, not even an
        // error.
        if (_disposed || !IsTrustedSource(e.Source)) return;

        BridgeCallWire? call;
        try { call = JsonSerializer.Deserialize<BridgeCallWire>(e.WebMessageAsJson, BridgeJson.Options); }
        catch (JsonException) { return; }    // not a message this bridge understands

        // Without a call kind and an id there is nothing to reply to, so the message is dropped
        // silently; from here on every path posts exactly one reply carrying that id.
        if (call is null || call.Kind != "call" || string.IsNullOrEmpty(call.Id)) return;

        if (string.IsNullOrEmpty(call.Cmd))
        {
            PostReplyError(call.Id, "invalid_payload", "The envelope carried no cmd.");
            return;
        }

        if (!_commands.TryGetHandler(call.Cmd, out var handler))
        {
            PostReplyError(call.Id, "unknown_command", $"'{call.Cmd}' is not a bridge command.");
            return;
        }

        try
        {
            // Awaited, not blocked on, so the WebView2 callback returns at once; the reply is
            // posted after the handler completes.
            var data = await handler(call.Payload, _cts.Token);
            Post(new BridgeReplyOkWire(call.Id, data));
        }
        catch (BridgeCommandException ex)
        {
            PostReplyError(call.Id, ex.Code, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Reached when dispose cancels the token; Post then returns early because _disposed is
            // set, so this reply is usually not delivered.
            PostReplyError(call.Id, "host_error", "The host is shutting down.");
        }
        catch (Exception ex)
        {
            PostReplyError(call.Id, "host_error", ex.Message);
        }
    }

    // Check the document that sent the message against the bundle's origin. Other pages
    // WebView2 navigates to (redirects, about:blank) are ignored without dispatching anything.
    private bool IsTrustedSource(string? source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && string.Equals(uri.Host, _virtualHost, StringComparison.OrdinalIgnoreCase);

    private void PostReplyError(string id, string code, string message) =>
        Post(new BridgeReplyErrorWire(id, new BridgeErrorWire(code, message)));

    /// <summary>
    /// Posting must happen on the UI thread that owns the WebView2 control, so off-thread calls are
    /// re-queued onto _marshal.
    /// </summary>
    private void Post(object envelope)
    {
        // Also checked again when the re-queued call runs, since dispose may happen while it waits
        // in the queue.
        if (_disposed) return;

        if (_marshal.InvokeRequired)
        {
            // BeginInvoke on a disposed control throws, so a closed window drops the event
            // instead.
            if (_marshal.IsDisposed) return;
            try { _marshal.BeginInvoke(() => Post(envelope)); }
            catch (InvalidOperationException) { /* disposed between the check and the call */ }
            return;
        }

        try { _core.PostWebMessageAsJson(JsonSerializer.Serialize(envelope, BridgeJson.Options)); }
        catch (InvalidOperationException) { /* the changed-event race with navigation/close */ }
    }
}
