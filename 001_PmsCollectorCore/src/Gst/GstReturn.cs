/*
 * Identifies one of two GST returns, each with an explicitly pinned numeric value.
 */
namespace PmsCollector.Core.Gst;

public enum GstReturn
{
    Gstr1 = 0, Gstr3b = 1
}
