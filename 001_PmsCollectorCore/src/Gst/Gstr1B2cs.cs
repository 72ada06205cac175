/*
 * Immutable record holding one summary row: a supply type, rate, type, place and five decimal
 * amounts.
 */
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst
{
    public sealed record Gstr1B2cs
    {
        /// <summary>
        /// Only this property has a fixed JSON name; the rest follow the serializer's naming
        /// policy.
        /// </summary>
        [JsonPropertyName("sply_ty")]
        public string SplyTy { get; init; } = "";
        public decimal Rt { get; init; }
        public string Typ { get; init; } = "";
        public string Pos { get; init; } = "";
        public decimal Txval { get; init; }
        public decimal Camt { get; init; }
        public decimal Samt { get; init; }
        public decimal Iamt { get; init; }
        public decimal Csamt { get; init; }
    }
}
