/*
 * Records mirroring a GSTR-3B return for System.Text.Json, with JsonPropertyName attributes
 * binding properties to snake_case keys; Gstr3b nests supply details whose categories are each a
 * TaxBucket.
 */
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst;

// ---------------------------------------------------------------------------------------------
// GSTR-3B — Summary of outward supplies and inward supplies liable on reverse charge.
// ---------------------------------------------------------------------------------------------

public sealed record Gstr3b
{
    /// <summary>
    /// With no JsonPropertyName, this key follows the serializer's naming policy, "Gstin" by
    /// default.
    /// </summary>
    public string Gstin { get; init; } = "";
    [JsonPropertyName("ret_period")]
    public string RetPeriod { get; init; } = "";
    /// <summary>
    /// The null! defaults only silence nullable warnings; if the key is missing from the JSON, the
    /// property stays null.
    /// </summary>
    [JsonPropertyName("sup_details")]
    public Gstr3bSupplies SupDetails { get; init; } = null!;
    [JsonPropertyName("itc_elg")]
    public Gstr3bItc ItcElg { get; init; } = null!;
}

public sealed record Gstr3bSupplies
{
    [JsonPropertyName("osup_det")]
    public TaxBucket OsupDet { get; init; } = null!;
    [JsonPropertyName("osup_zero")]
    public TaxBucket OsupZero { get; init; } = null!;
    [JsonPropertyName("osup_nil_exmp")]
    public TaxBucket OsupNilExmp { get; init; } = null!;
    [JsonPropertyName("isup_rev")]
    public TaxBucket IsupRev { get; init; } = null!;
    [JsonPropertyName("osup_nongst")]
    public TaxBucket OsupNongst { get; init; } = null!;
}
