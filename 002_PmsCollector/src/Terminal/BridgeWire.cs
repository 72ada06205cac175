using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Terminal;

/// <summary>JS → C#, on the WebView2 host object. Carries the command as data, so the two ends
/// never have to agree on a method list. Payload is kept raw; the host checks its shape per command.</summary>
internal sealed record BridgeCallWire(string Kind, string Id, string Cmd, JsonElement Payload);

/// <summary>A successful reply to a call, tagged with a fixed <see cref="Kind"/> and
/// <see cref="Status"/> so the receiver can tell it apart from a call.</summary>
internal sealed record BridgeReplyOkWire(string Id, object? Result)
{
    /// <summary>
    /// Read-only with an initializer, so every reply carries "reply" and "ok" and callers cannot
    /// set anything else.
    /// </summary>
    public string Kind { get; } = "reply";

    public string Status { get; } = "ok";
}

/// <summary>An error carried back to the web side: a code and a readable message.</summary>
internal sealed record BridgeErrorWire(string Code, string Message);
