using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PmsCollector.Core;
using PmsCollector.Core.Recipes;

namespace PmsCollector.Editions;

/// <summary>
/// The field edition's side of the same question <see cref="EmbeddedRecipeSource"/> answers for the recipes: where the
/// terminal surface's HTML is found.
/// </summary>
/// <remarks>
/// The embedded files are written out to <see cref="CollectorPaths.TerminalUi"/>, and only rewritten when their fingerprint
/// differs from the one stamped there last time.
/// </remarks>
public static class EmbeddedUi
{
    /// <summary>
    /// Resource names are matched on this substring, so any resource outside that folder is never
    /// written out.
    /// </summary>
    private const string Marker = ".terminal_ui.";

    /// <summary>
    /// The directory the terminal surface lives in, materialising it on a field build. On a dev build this is
    /// <paramref name="diskDirectory"/>.
    /// </summary>
    public static string Resolve(string diskDirectory)
    {
        // A dev build never touches the embedded resources or the stamp file.
        if (!Edition.IsField) return diskDirectory;

        // Every matching resource is read fully into memory before anything is written, so the
        // fingerprint covers the whole set.
        var assembly = typeof(EmbeddedUi).Assembly;
        var files = new List<(string Path, byte[] Content)>();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            var path = RelativePathFor(name);
            if (path is null) continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            files.Add((path, buffer.ToArray()));
        }
        // An edition built without the terminal surface falls back to the disk directory.
        if (files.Count == 0) return diskDirectory;

        var directory = CollectorPaths.TerminalUi;
        var stamp = Path.Combine(directory, ".stamp");
        // Fingerprinted from the bytes themselves, so an unchanged set is not written again.
        var fingerprint = RecipeCorpus.Hash(files.Select(f => (f.Path, f.Content)));
        // The stamp is written only after all files, so an interrupted write leaves an old or
        // missing stamp and the next start rewrites everything.
        if (File.Exists(stamp) && File.ReadAllText(stamp) == fingerprint) return directory;

        foreach (var (path, content) in files)
        {
            // Resource paths use '/' separators; they are turned into the platform separator here.
            var destination = Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Files that are no longer embedded are never removed; only the current set is
            // overwritten.
            File.WriteAllBytes(destination, content);
        }
        File.WriteAllText(stamp, fingerprint);
        return directory;
    }

    /// <summary>
    /// The relative path of a terminal-surface resource: <c>PmsCollector.Editions.terminal_ui.index.html</c> →
    /// <c>index.html</c>, <c>assets.terminal.js</c> → <c>assets/terminal.js</c>. Only the last dot is read as the extension.
    /// </summary>
    internal static string? RelativePathFor(string resourceName)
    {
        // The first occurrence of the marker wins, so a name containing it twice keeps the second
        // as part of the path.
        var marker = resourceName.IndexOf(Marker, StringComparison.Ordinal);
        if (marker < 0) return null;
        var rest = resourceName[(marker + Marker.Length)..];
        var dot = rest.LastIndexOf('.');
        // A name with no dot after the marker has no extension and is skipped.
        if (dot < 0) return null;
        // Example: "x.terminal_ui.assets.terminal.js" gives rest "assets.terminal.js", dot at 15,
        // result "assets/terminal.js".
        return rest[..dot].Replace('.', '/') + rest[dot..];
    }
}
