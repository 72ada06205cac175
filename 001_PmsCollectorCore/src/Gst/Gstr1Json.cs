using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst;

/// <summary>
/// The GSTR-1 document the GST portal's offline utility accepts. The element names are the
/// portal's, not MARG's.
/// </summary>
public sealed record Gstr1
{
    public string Gstin { get; init; } = "";

    /// <summary>The return period: MMyyyy, for example 072025.</summary>
    public string Fp { get; init; } = "";

    public string Version { get; init; } = "";
    public string Hash { get; init; } = "";

    /// <summary>
    /// Only B2b may be null; the other sections default to empty, so a missing B2B section still
    /// reads as "none".
    /// </summary>
    public IReadOnlyList<Gstr1B2b>? B2b { get; init; }
    public IReadOnlyList<Gstr1B2cs> B2cs { get; init; } = [];
    public Gstr1Nil Nil { get; init; } = new();
    public Gstr1Hsn Hsn { get; init; } = new();
    /// <summary>
    /// The Web serializer defaults expect camelCase names, which would not match the underscored
    /// element name here.
    /// </summary>
    [JsonPropertyName("doc_issue")] public Gstr1DocIssue DocIssue { get; init; } = new();
}

/// <summary>B2B supplies — taxable supplies to other registered dealers, by GSTIN.</summary>
public sealed record Gstr1B2b
{
    public string Ctin { get; init; } = "";
    public IReadOnlyList<Gstr1B2bInvoice> Inv { get; init; } = [];
}
