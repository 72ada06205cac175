namespace PmsCollector.Core.Recipes;

/// <summary>
/// <c>recipes/surfaces.json</c> — the surface taxonomy: one record per surface.
/// </summary>
public sealed class SurfacesFile
{
    public List<SurfaceDef> Surfaces { get; set; } = [];
}

public sealed class SurfaceDef
{
    public string Key { get; set; } = "";

    public string Label { get; set; } = "";

    /// <summary>The surface's grain, carried for the receipt.</summary>
    public string Grain { get; set; } = "";

    /// <summary>
    /// Recipe keys that reach this surface.
    /// </summary>
    public List<string> ReachedBy { get; set; } = [];

    /// <summary>What a produced dataset proves about this surface.</summary>
    public List<string> Answers { get; set; } = [];

    public List<string> Columns { get; set; } = [];

    /// <summary>
    /// Proof the surface exists, where no export reaches it.
    /// </summary>
    public string? Proof { get; set; }

    /// <summary>
    /// What a proof that is not written yet is waiting on.
    /// </summary>
    public string? ProofPending { get; set; }

    /// <summary>
    /// Whether the surface counts as real; nothing in this class sets or derives it.
    /// </summary>
    public bool Real { get; set; }

    /// <summary>The column whose extraction identifies this surface. Null means object presence is the whole test.</summary>
    public string? IdentityColumn { get; set; }

    /// <summary>
    /// Materialised row count, where known.
    /// </summary>
    public int? Rows { get; set; }

    public string? Note { get; set; }
}
