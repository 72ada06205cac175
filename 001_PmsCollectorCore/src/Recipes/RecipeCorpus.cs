using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

using PmsCollector.Core;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// Hashing of the recipe corpus, shared by both sources so a loose directory and the corpus inside
/// a build hash the same way.
///
/// Ordinal over the relative path — never culture. The path (not the raw filename) is part of the
/// hash, so two documents of the same name in different folders hash differently.
/// </summary>
public static class RecipeCorpus
{
    /// <summary>The documents the hash covers, by relative path. The packs and anchors are added by the sources.</summary>
    public static readonly IReadOnlyList<string> Documents =
    [
        "reports.json", "export-tail.json", "frames.json", "profiles.json", "datasets.json",
    ];

    public static string Hash(IEnumerable<(string Path, byte[] Bytes)> entries)
    {
        // Every entry is framed as path, newline, byte length, newline, then its bytes, so content
        // cannot slide across an entry boundary and produce the same stream from a different
        // split.
        using var sha = SHA256.Create();
        // Sorting by ordinal path makes the hash independent of enumeration order, so disk listing
        // order and resource order give the same result.
        foreach (var (path, bytes) in entries.OrderBy(e => e.Path, StringComparer.Ordinal))
        {
            var header = Encoding.UTF8.GetBytes($"{path}\n{bytes.Length}\n");
            sha.TransformBlock(header, 0, header.Length, null, 0);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        // The final block is empty because all data already went through TransformBlock; an empty
        // entry list still yields the SHA-256 of no input.
        sha.TransformFinalBlock([], 0, 0);

        // Lowercase hex, 64 characters for SHA-256.
        return Convert.ToHexString(sha.Hash ?? []).ToLowerInvariant();
    }
}
