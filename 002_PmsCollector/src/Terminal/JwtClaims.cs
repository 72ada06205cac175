using System.Text.Json;

namespace PmsCollector.Terminal;

/// <summary>
/// Reads display claims out of a bearer JWT without verifying the signature. This is presentation
/// metadata - never an authorization decision.
/// </summary>
internal static class JwtClaims
{
    /// <summary>Decodes the JWT payload's `exp` claim (a NumericDate, in seconds) as Unix milliseconds.</summary>
    /// <param name="jwt">JWT access token captured from a PMS session.</param>
    /// <returns>The `exp` claim in Unix milliseconds, or <see langword="null"/> when the claim is missing or unreadable.</returns>
    public static long? ExpiryUnixMs(string jwt)
    {
        try
        {
            string[] segments = jwt.Split('.');
            // A JWE or malformed token has a different segment count, so it is reported as
            // unreadable rather than parsed.
            if (segments.Length != 3)
            {
                return null;
            }

            // base64url -> standard base64 with padding, as RFC 7515 encodes it.
            string payload = segments[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4, which Convert.FromBase64String requires; a 22-char segment
            // gets 2 '=' and 4n lengths get none.
            payload = payload.PadRight(payload.Length + ((4 - payload.Length % 4) % 4), '=');
            using JsonDocument claims = JsonDocument.Parse(Convert.FromBase64String(payload));

            if (!claims.RootElement.TryGetProperty("exp", out JsonElement exp) ||
                exp.ValueKind != JsonValueKind.Number ||
                !exp.TryGetInt64(out long seconds))
            {
                return null;
            }

            // A NumericDate is seconds; 1700000000 becomes 1700000000000 ms to match ExpiresAt.
            return seconds * 1000L;
        }
        catch (FormatException)
        {
            // Raised for bad base64, so garbage tokens yield null instead of throwing.
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
