using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst;

/// <summary>
/// Taxable value and the four tax heads.
/// </summary>
public sealed record TaxBucket
{
    public decimal Txval { get; init; }
    public decimal Iamt { get; init; }
    public decimal Camt { get; init; }
    public decimal Samt { get; init; }
    public decimal Csamt { get; init; }

    /// <summary>IGST + CGST + SGST + Cess.</summary>
    public decimal TotalTax => Iamt + Camt + Samt + Csamt;
}

/// <summary>
/// GSTR-3B table 4 — input tax credit.
/// </summary>
public sealed record Gstr3bItc
{
    /// <summary>
    /// Holds whatever list it was given; with no initializer it is null when a record is built
    /// without it.
    /// </summary>
    [JsonPropertyName("itc_avl")] public IReadOnlyList<ItcLine> ItcAvl { get; init; }
    [JsonPropertyName("itc_net")] public TaxBucket ItcNet { get; init; }
}

/// <summary>
/// Sums the four heads as stored, with no rounding or sign check.
/// </summary>
public sealed record ItcLine
{
    /// <summary>Portal type code — <c>IMPG</c>, <c>IMPS</c>, <c>ISRC</c>, …</summary>
    public string Ty { get; init; } = "";
    public decimal Iamt { get; init; }
    public decimal Camt { get; init; }
    public decimal Samt { get; init; }
    public decimal Csamt { get; init; }
    /// <summary>
    /// Same sum as TaxBucket.TotalTax, so a line with IGST 100 and cess 5 totals 105.
    /// </summary>
    public decimal Total => Iamt + Camt + Samt + Csamt;
}
