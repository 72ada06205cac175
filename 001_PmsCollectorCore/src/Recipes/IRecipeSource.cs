namespace PmsCollector.Core.Recipes;

/// <summary>
/// Where the recipe's files come from: the desktop's own extracts
/// (anchors/, recipes/, uia/) or the agent host's own copy of the same three folders, since a
/// service process has no UserProfile to read the desktop's extracts from.
/// </summary>
public interface IRecipeSource
{
    /// <summary>What this source reads from.</summary>
    string Describe();

    /// <summary>
    /// Opens one file's bytes by its path relative to the extracts root ("recipes/x.json",
    /// "anchors/p7-01-login/y.cs.txt", "uia/z.txt"), throwing if it is missing rather than
    /// returning null: a missing recipe file is a packaging error, not a runtime case to limp
    /// along with.
    /// </summary>
    Stream Open(string relativePath);

    /// <summary>
    /// Every .pmsrp file in this source's own recipes/ folder.
    /// </summary>
    IReadOnlyList<string> ListPackFiles();

    /// <summary>
    /// Reads one anchor file's bytes for a run's own proof copy: <paramref name="profile"/> is one of the
    /// recipe's own profile keys (the profile's own inner slug, e.g. "login", "default"), <paramref name="name"/> the
    /// anchor's own file name (e.g. "p7-01-login.fingerprint.png"). Throws
    /// <see cref="FileNotFoundException"/> if the anchor is missing.
    /// </summary>
    byte[] ReadAnchor(string profile, string name);

    /// <summary>
    /// SHA256 hex of the whole corpus's own recipes/, anchors/, and uia/ bytes, for the
    /// attestation: well-defined regardless of which source this is.
    /// </summary>
    string CorpusHash();
}
