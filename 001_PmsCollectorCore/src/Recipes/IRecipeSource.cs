namespace PmsCollector.Core.Recipes;

/// <summary>
/// Where the recipe corpus's files come from: a folder on disk, or the resources the field
/// edition embeds.
/// </summary>
public interface IRecipeSource
{
    /// <summary>What this source reads from.</summary>
    string Describe();

    /// <summary>
    /// Opens one file's bytes by its path relative to the corpus root ("reports.json",
    /// "packs/x.json"), or null when it is missing; a caller that needs the file reports it.
    /// </summary>
    Stream? Open(string relativePath);

    /// <summary>
    /// Every .json file in this source's own packs/ folder, as "packs/name.json".
    /// </summary>
    IReadOnlyList<string> ListPackFiles();

    /// <summary>
    /// Reads one anchor file's bytes for a run's own proof copy: <paramref name="profile"/> is one of the
    /// recipe's own profile keys (the profile's own inner slug, e.g. "login", "default"), <paramref name="name"/> the
    /// anchor's own name without ".png". Null if the anchor is missing.
    /// </summary>
    byte[]? ReadAnchor(string profile, string name);

    /// <summary>
    /// SHA256 hex of the whole corpus's own documents, packs and anchors, for the
    /// attestation: well-defined regardless of which source this is.
    /// </summary>
    string CorpusHash();
}
