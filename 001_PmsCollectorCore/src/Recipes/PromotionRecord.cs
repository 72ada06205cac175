using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// What a successful run learned: the recipe that won, how the column map was reached,
/// and the exact shape of the file that won.
/// </summary>
public sealed class PromotionRecord
{
    /// <summary>
    /// Every string property defaults to an empty string rather than null, so only Note can be
    /// absent.
    /// </summary>
    public string Recipe { get; set; } = "";

    public string Resolution { get; set; } = "";

    public string Profile { get; set; } = "";

    public string CollectorVersion { get; set; } = "";

    public string MargBuild { get; set; } = "";

    public string Install { get; set; } = "";

    public string Company { get; set; } = "";

    public string RunId { get; set; } = "";

    public string At { get; set; } = "";

    public string Dataset { get; set; } = "";

    public string File { get; set; } = "";

    /// <summary>
    /// Column names of the file that won, in file order; starts as an empty list, never null.
    /// </summary>
    public List<string> Header { get; set; } = [];

    /// <summary>
    /// Row count of the winning file; zero if never set.
    /// </summary>
    public int Rows { get; set; }

    public string? Note { get; set; }
}
