namespace PmsCollector.Core.Recipes;

/// <summary>
/// <c>recipes/datasets.json</c> — the dataset presence contract.
/// </summary>
public sealed class DatasetsFile
{
    public List<DatasetDef> Datasets { get; set; } = [];

    /// <summary>
    /// Entitlements recipes may require. Empty demands nothing.
    /// </summary>
    public List<RequirementDef> Requirements { get; set; } = [];
}

/// <summary>One entitlement and the things that supply it.</summary>
public sealed class RequirementDef
{
    public string Key { get; set; } = "";

    /// <summary>For the run receipt.</summary>
    public string Label { get; set; } = "";

    /// <summary>Any one of these grants it. Empty grants nothing.</summary>
    public List<string> AnyOf { get; set; } = [];
}

public sealed class DatasetDef
{
    public string Key { get; set; } = "";

    /// <summary>For the run receipt — what a human recognises.</summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Surface keys this dataset produces.
    /// </summary>
    public List<string> Surfaces { get; set; } = [];

    /// <summary>
    /// The presence channels this dataset's contract covers.
    /// </summary>
    public List<string> Channels { get; set; } = [];
}
