namespace PmsCollector.Core.Recipes;

/// <summary>
/// Key tokens for the <c>keys</c> action — one token or a <c>+</c> chord.
/// </summary>
public static class RecipeKeys
{
    /// <summary>Separator between keys pressed in order: <c>Enter, Enter</c> presses Enter twice.</summary>
    public const char Separator = ',';

    /// <summary>Separator inside one press: <c>Ctrl+F12</c> holds Ctrl while F12.</summary>
    public const char ChordSeparator = '+';

    /// <summary>Token and its VK code. A token not listed here is unknown to the recipe.</summary>
    private static readonly Dictionary<string, byte> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["F1"] = 0x70,
        ["F2"] = 0x71,
        ["F3"] = 0x72,
        ["F4"] = 0x73,
        ["F5"] = 0x74,
        ["F6"] = 0x75,
        ["F7"] = 0x76,
        ["F8"] = 0x77,
        ["F9"] = 0x78,
        ["F10"] = 0x79,
        ["F11"] = 0x7A,
        ["F12"] = 0x7B,
        ["ENTER"] = 0x0D,
        ["ESC"] = 0x1B,
        ["TAB"] = 0x09,
        ["SPACE"] = 0x20,
        ["BKSP"] = 0x08,
        ["DEL"] = 0x2E,
        ["UP"] = 0x26,
        ["DOWN"] = 0x28,
        ["LEFT"] = 0x25,
        ["RIGHT"] = 0x27,
        ["INSERT"] = 0x2D,
        ["INS"] = 0x2D,
        ["HOME"] = 0x24,
        ["END"] = 0x23,
        ["PGUP"] = 0x21,
        ["PGDN"] = 0x22,
        ["CTRL"] = 0x11,
        ["ALT"] = 0x12,
        ["SHIFT"] = 0x10,
        ["SEMI"] = 0xBA,
        ["BACKSLASH"] = 0xDC,
        ["DOT"] = 0xBE,
        ["MINUS"] = 0xBD,
        ["SLASH"] = 0xBF,
        ["COMMA"] = 0xBC,
    };

    public static IReadOnlyCollection<string> Names => Named.Keys;

    /// <summary>VK for a token, or throws for one this vocabulary does not know.</summary>
    public static byte Vk(string token)
    {
        // Lookup ignores case and surrounding spaces, so " enter " and "Enter" resolve alike.
        var trimmed = token.Trim();
        if (Named.TryGetValue(trimmed, out var vk)) return vk;

        // A single letter or digit names its own virtual key.
        if (trimmed.Length == 1 && char.ToUpperInvariant(trimmed[0]) is >= 'A' and <= 'Z' or >= '0' and <= '9')
            return (byte)char.ToUpperInvariant(trimmed[0]);

        // Callers that want no exception should check IsKnownToken or FirstUnknownToken first.
        throw new ArgumentException($"Unknown key token '{token}'");
    }

    /// <summary>Function keys F1–F12 are pressed by scan code.</summary>
    public static bool NeedsScanCode(byte vk) => vk is >= 0x70 and <= 0x7B;

    /// <summary>True when the token names a key this vocabulary knows without throwing.</summary>
    public static bool IsKnownToken(string token)
    {
        // Must accept exactly what Vk accepts, or validation and pressing would disagree.
        var trimmed = token.Trim();
        if (Named.ContainsKey(trimmed)) return true;

        return trimmed.Length == 1 && char.ToUpperInvariant(trimmed[0]) is >= 'A' and <= 'Z' or >= '0' and <= '9';
    }

    /// <summary>
    /// First token in a full sequence that <see cref="Vk"/> cannot resolve, or null when every token
    /// is known. The vocabulary is a closed set — an unknown token is a string that will throw at the
    /// first keypress, and nothing else checks it until then.
    /// </summary>
    public static string? FirstUnknownToken(string sequence)
    {
        // An empty or blank sequence is reported as unknown instead of passing as a no-op.
        if (string.IsNullOrWhiteSpace(sequence)) return "(empty)";

        // Presses split on ',' and chords on '+', so "Ctrl+F12, Enter" checks Ctrl, F12 and Enter.
        foreach (var press in sequence.Split(Separator))
        {
            foreach (var token in press.Split(ChordSeparator))
            {
                // The whole press is returned, not the bad token, so the report shows the chord in
                // context.
                if (!IsKnownToken(token)) return press.Trim();
            }
        }

        return null;
    }
}
