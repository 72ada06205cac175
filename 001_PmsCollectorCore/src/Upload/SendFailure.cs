using System.Net.Http;
using System.Text.Json;

namespace PmsCollector.Core.Upload;

/// <summary>
/// Turns a send failure into the sentence the owner reads — and names what is
/// still on hand. A failure that says nothing about the machine's data leaves
/// them wondering whether to run the collection again; this one tells them
/// nothing needs re-reading.
/// </summary>
public static class SendFailure
{
    public static string Sentence(Exception ex) =>
        $"Pia read MARG but couldn't send it: {Reason(ex)}. " +
        "What was read is kept on this PC — press Send again.";

    public static string GaveUp(Exception ex) =>
        $"Pia read MARG but couldn't send it: {Reason(ex)}. " +
        "What was read is still on this PC.";

    /// <summary>The reason alone — no trailing instruction, since the caller says what comes next.</summary>
    public static string Reason(Exception ex)
    {
        switch (ex)
        {
            case PmsApiException http:
            {
                // Only client errors blame the files and show the server's own reason, falling
                // back to the bare status such as "HTTP 413".
                if ((int)http.Status is >= 400 and < 500)
                    return $"Pia refused the files ({ServerError(http.Message) ?? $"HTTP {(int)http.Status}"})";
                return $"Pia's server had a problem (HTTP {(int)http.Status})";
            }
            // This case must stay after the API exception case and before the default, or
            // unreachable hosts would surface raw exception text.
            case HttpRequestException:
                return "Pia's server could not be reached from this PC";
            // A timed-out HttpClient request surfaces as TaskCanceledException, so a timeout and a
            // cancellation read the same.
            case TaskCanceledException or OperationCanceledException:
                return "Pia's server did not answer in time";
            default:
                return ex.Message;
        }
    }

    /// <summary>Pia's <c>ApiError</c> message, lifted out of the exception text PmsClient builds.</summary>
    private static string? ServerError(string message)
    {
        // The JSON body is taken from the first brace onward, on the assumption that any text
        // before it is a prefix.
        var brace = message.IndexOf('{');
        if (brace < 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(message[brace..]);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var errorEl)
                || errorEl.ValueKind != JsonValueKind.String)
                return null;
            var error = errorEl.GetString();
            // A blank server error is treated as no message, so the caller falls back to the
            // status code.
            if (string.IsNullOrWhiteSpace(error)) return null;
            // Gives "error: name" when the body names the item, for example a file name, otherwise
            // the error alone.
            return doc.RootElement.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? $"{error}: {nameEl.GetString()}"
                : error;
        }
        catch (JsonException) { return null; }
    }
}
