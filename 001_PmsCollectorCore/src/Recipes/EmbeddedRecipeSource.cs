namespace PmsCollector.Core.Recipes;

using System.Reflection;

using PmsCollector.Core;

/// <summary>
/// The corpus compiled into this assembly.
/// <para>
/// A <i>build</i>'s answer — the shipped binary stops varying with a directory beside it.
/// </para>
/// </summary>
public sealed class EmbeddedRecipeSource : IRecipeSource
{
    /// <summary>
    /// The embedded corpus is located by this marker in manifest resource names; anything before it
    /// is the namespace prefix.
    /// </summary>
    private const string Marker = ".recipes.";

    public EmbeddedRecipeSource(Assembly assembly)
    {
        _assembly = assembly;

        foreach (var resource in assembly.GetManifestResourceNames())
        {
            var path = ResourcePathFor(resource);
            // Resources without the marker or without an extension are ignored; with ordinal keys
            // a later resource mapping to the same path replaces an earlier one.
            if (path != null) _byCorpusPath[path] = resource;
        }
    }

    private readonly Assembly _assembly;
    private readonly Dictionary<string, string> _byCorpusPath = new(StringComparer.Ordinal);

    /// <summary>
    /// <c>PmsCollector.Core.Recipes.recipes.anchors.standard._PmsPulledDelta.png</c>
    /// → <c>anchors/standard/_PmsPulledDelta.png</c>.
    /// </summary>
    internal static string? ResourcePathFor(string resourceName)
    {
        var index = resourceName.IndexOf(Marker, StringComparison.Ordinal);
        if (index < 0) return null;

        // After the marker every dot except the last is a folder separator, so
        // "anchors.standard.x.png" becomes "anchors/standard/x.png".
        var rest = resourceName[(index + Marker.Length)..];
        var dot = rest.LastIndexOf('.');
        // A name with no dot after the marker has no extension and is not treated as a corpus
        // file.
        if (dot < 0) return null;

        // Only the last dot survives, so a file name with inner dots cannot round-trip; such a
        // name comes back split into folders.
        return rest[..dot].Replace('.', '/') + rest[dot..];
    }

    public string Describe() => "embedded in " + _assembly.GetName().Name;

    /// <summary>
    /// Lookup is ordinal and exact, so the caller must pass forward-slash paths in the same case as
    /// the resource.
    /// </summary>
    public Stream? Open(string relativePath) =>
        _byCorpusPath.TryGetValue(relativePath, out var resource) ? _assembly.GetManifestResourceStream(resource) : null;

    /// <summary>
    /// Unlike the disk source this also matches files in deeper folders under packs.
    /// </summary>
    public IReadOnlyList<string> ListPackFiles() =>
        _byCorpusPath.Keys
            .Where(k => k.StartsWith("packs/", StringComparison.Ordinal) && k.EndsWith(".json", StringComparison.Ordinal))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The profile's own anchor, else the shared one.
    /// </summary>
    public byte[]? ReadAnchor(string profile, string name) =>
        ReadAll($"anchors/{profile}/{name}.png")
        // A pack may still point at the shared folder; the evidence stays addressable either way.
        ?? ReadAll("anchors/" + name + ".png");

    /// <summary>
    /// Copies the whole resource into memory; returns null when the path is unknown.
    /// </summary>
    private byte[]? ReadAll(string relativePath)
    {
        using var stream = Open(relativePath);
        if (stream == null) return null;

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);

        return buffer.ToArray();
    }

    /// <summary>
    /// Every embedded corpus resource is hashed, not only the listed documents, packs and anchors,
    /// so an extra resource changes the hash.
    /// </summary>
    public string CorpusHash()
    {
        var entries = new List<(string Path, byte[] Bytes)>();
        foreach (var path in _byCorpusPath.Keys)
        {
            var bytes = ReadAll(path);
            if (bytes != null) entries.Add((path, bytes));
        }

        return RecipeCorpus.Hash(entries);
    }
}
