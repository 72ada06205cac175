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
    [JsonPropertyName("doc_issue")] public Gstr1DocIssue DocIssue { get; init; } = new() { DocDet = [] };
}

/// <summary>B2B supplies — taxable supplies to other registered dealers, by GSTIN.</summary>
public sealed record Gstr1B2b
{
    public string Ctin { get; init; } = "";
    public IReadOnlyList<Gstr1B2bInvoice> Inv { get; init; } = [];
}


// ---------------------------------------------------------------------------------------------
// GSTR-1 Table 12 — HSN summary (B2B).
// One row per distinct HSN code; a row whose quantity, taxable value and tax amounts are all
// zero is a blank ("phantom") row.
// ---------------------------------------------------------------------------------------------

public sealed record HsnLine
{
    public int Num { get; init; }
    /// <summary>
    /// The attribute pins the exported field name to the portal spelling, whatever naming policy
    /// the serializer options apply to the other members.
    /// </summary>
    [JsonPropertyName("hsn_sc")]
    public string HsnSc { get; init; } = "";
    public string Desc { get; init; } = "";
    public string Uqc { get; init; } = "";
    public decimal Qty { get; init; }
    /// <summary>
    /// The rate is also ignored by IsPhantom. A zero-value row carrying, say, 18 is still treated
    /// as blank.
    /// </summary>
    public decimal Rt { get; init; }
    public decimal Txval { get; init; }
    public decimal Iamt { get; init; }
    public decimal Camt { get; init; }
    public decimal Samt { get; init; }
    /// <summary>
    /// Cess is left out of IsPhantom, so a row whose only non-zero amount is cess still counts as
    /// blank. Add it there if cess-only rows must survive.
    /// </summary>
    public decimal Csamt { get; init; }

    /// <summary>
    /// A row is "phantom" (suppressible) when its quantity, taxable value and IGST, CGST and SGST
    /// amounts are all zero.
    /// </summary>
    public bool IsPhantom => Qty == 0 && Txval == 0 && Iamt == 0 && Camt == 0 && Samt == 0;
}

// ---------------------------------------------------------------------------------------------
// GSTR-1 Table 13 — Documents issued during the tax period.
// ---------------------------------------------------------------------------------------------

public sealed record Gstr1DocIssue
{
    /// <summary>
    /// Required, so every documents-issued object must be built with a list. An empty list is
    /// allowed and serialises as an empty array.
    /// </summary>
    [JsonPropertyName("doc_det")]
    public required IReadOnlyList<DocDetail> DocDet { get; init; }
}

public sealed record DocDetail
{
    [JsonPropertyName("doc_num")]
    public int DocNum { get; init; }
    [JsonPropertyName("doc_typ")]
    public string DocTyp { get; init; } = "";

    /// <summary>Document series items.</summary>
    public required IReadOnlyList<DocSeries> Docs { get; init; }
}

public sealed record DocSeries
{
    public int Num { get; init; }
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public int Totnum { get; init; }
    public int Cancel { get; init; }
    [JsonPropertyName("net_issue")]
    public int NetIssue { get; init; }
}
