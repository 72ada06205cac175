/*
 * Serves corpus documents, pack files and anchor images straight from a directory, mapping the
 * corpus's forward-slash relative paths onto local file paths. A missing file or folder shows up
 * as null or an empty list rather than an exception. CorpusHash collects the fixed documents that
 * exist, every listed pack and every anchor PNG at any depth, then passes them to the shared hash
 * so a loose directory and an embedded corpus are hashed the same way.
 */
namespace PmsCollector.Core.Recipes;

using PmsCollector.Core;

/// <summary>The corpus as a directory on disk — the working tree, or a bundle's <c>recipes</c> folder.</summary>
public sealed class DiskRecipeSource : IRecipeSource
{
    public DiskRecipeSource(string directory) => Directory = directory;

    public string Directory { get; }

    public string Describe() => Directory;

    public Stream? Open(string relativePath) =>
        File.Exists(Combine(relativePath)) ? File.OpenRead(Combine(relativePath)) : null;

    public IReadOnlyList<string> ListPackFiles() =>
        !System.IO.Directory.Exists(System.IO.Path.Combine(Directory, "packs"))
            ? Array.Empty<string>()
            : System.IO.Directory.GetFiles(System.IO.Path.Combine(Directory, "packs"), "*.json")
                .Select(f => "packs/" + System.IO.Path.GetFileName(f))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// The profile's own anchor folder first, then the shared anchors folder.
    /// </summary>
    public byte[]? ReadAnchor(string profile, string name)
    {
        // A profile-specific file such as anchors/standard/X.png wins over anchors/X.png.
        var profiled = System.IO.Path.Combine(Directory, "anchors", profile, name + ".png");
        if (File.Exists(profiled)) return File.ReadAllBytes(profiled);

        var shared = System.IO.Path.Combine(Directory, "anchors", name + ".png");

        return File.Exists(shared) ? File.ReadAllBytes(shared) : null;
    }

    public string CorpusHash()
    {
        var entries = new List<(string Path, byte[] Bytes)>();

        foreach (var document in RecipeCorpus.Documents)
        {
            var path = Combine(document);
            if (File.Exists(path)) entries.Add((document, File.ReadAllBytes(path)));
        }

        // No existence check here, since ListPackFiles only returns files it found.
        foreach (var pack in ListPackFiles())
            entries.Add((pack, File.ReadAllBytes(Combine(pack))));

        var anchorsRoot = System.IO.Path.Combine(Directory, "anchors");
        if (System.IO.Directory.Exists(anchorsRoot))
            foreach (var png in System.IO.Directory.GetFiles(anchorsRoot, "*.png", SearchOption.AllDirectories))
            {
                // Ordinal over the relative path: a profile named "Standard" and one named
                // "standard" are different folders and different hashes.
                var key = System.IO.Path.GetRelativePath(Directory, png)
                    .Replace(System.IO.Path.DirectorySeparatorChar, '/');
                entries.Add((key, File.ReadAllBytes(png)));
            }

        return RecipeCorpus.Hash(entries);
    }

    /// <summary>
    /// Turns the corpus's '/' separators into the platform separator before joining onto the root.
    /// </summary>
    private string Combine(string relativePath) =>
        System.IO.Path.Combine(Directory, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
}
