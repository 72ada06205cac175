/*
 * Immutable records hold a list of lines, each with a supply type and three amounts under fixed
 * snake-case JSON names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst
{
    public sealed record Gstr1Nil
    {
        public IReadOnlyList<NilLine> Inv { get; init; }
    }

    public sealed record NilLine
    {
        [JsonPropertyName("sply_ty")]
        public string SplyTy { get; init; } = "";

        [JsonPropertyName("nil_amt")]
        public decimal NilAmt { get; init; }

        [JsonPropertyName("expt_amt")]
        public decimal ExptAmt { get; init; }

        [JsonPropertyName("ngsup_amt")]
        public decimal NgsupAmt { get; init; }

        /// <summary>
        /// Ordinal and case-sensitive, so "INTRB2C" gives true, "intrb2c" false, and the default ""
        /// false.
        /// </summary>
        public bool IsB2c => SplyTy.EndsWith("B2C", StringComparison.Ordinal);
    }
}
