/*
 * Immutable record grouping two HsnLine lists under fixed JSON names; with no defaults, unset
 * lists stay null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst
{
    public sealed record Gstr1Hsn
    {
        [JsonPropertyName("hsn_b2b")]
        public IReadOnlyList<HsnLine> HsnB2b { get; init; }

        [JsonPropertyName("hsn_b2c")]
        public IReadOnlyList<HsnLine> HsnB2c { get; init; }
    }
}
