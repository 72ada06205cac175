/*
 * Immutable records describe an invoice with its numbered item lines, each line wrapping one
 * detail object of rate and amounts. Serialized to JSON, this nesting gives an invoice object
 * holding an array of lines, and each line holds an itm_det object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Gst
{
    public sealed record Gstr1B2bInvoice
    {
        public string Inum { get; init; } = "";
        public string Idt { get; init; } = "";
        public decimal Val { get; init; }
        public string Pos { get; init; } = "";
        public string Rchrg { get; init; } = "";
        public string InvTyp { get; init; } = "";
        /// <summary>
        /// The empty-list default means an invoice built without items serializes an empty array,
        /// not null.
        /// </summary>
        public IReadOnlyList<Gstr1ItemLine> Itms { get; init; } = new List<Gstr1ItemLine>();
    }

    public sealed record Gstr1ItemLine
    {
        public int Num { get; init; }

        /// <summary>
        /// The attribute fixes this JSON name whatever naming policy the serializer uses;
        /// ItemDetail has no default, so it stays null unless set.
        /// </summary>
        [JsonPropertyName("itm_det")]
        public Gstr1ItemDetail ItemDetail { get; init; }
    }

    public sealed record Gstr1ItemDetail
    {
        public decimal Rt { get; init; }
        public decimal Txval { get; init; }
        public decimal Iamt { get; init; }
        public decimal Camt { get; init; }
        public decimal Samt { get; init; }
        public decimal Csamt { get; init; }
    }
}
