namespace PmsCollector.Core.Recipes;

/// <summary>
/// <c>recipes/pending-anchors.json</c> — templates known to be owed to the corpus but not yet
/// cropped, with the work each one is waiting on.
/// </summary>
public sealed class PendingAnchorsFile
{
    /// <summary>
    /// Each entry names a template still owed to the corpus.
    /// </summary>
    public List<PendingAnchor> Pending { get; set; } = [];
}

public sealed class PendingAnchor
{
    /// <summary>The anchor name — the template's own name, never coordinates.</summary>
    public string Template { get; set; } = "";

    /// <summary>The recipe that will reference this anchor once it is cropped.</summary>
    public string OwedBy { get; set; } = "";

    /// <summary>What the recipe cannot honestly do until the template exists — the reason this is pending rather than absent.</summary>
    public string Why { get; set; } = "";
}
