namespace PmsCollector.Core.Gst;

/// <summary>
/// An owner-facing reason a GST-returns book is offered back for re-export, as required by the
/// agent contract (<c>SourceRecipeHandoff.Defect</c>): the
/// agent, which cannot parse the book, names the class of defect that made it offer the run back,
/// so the server can tell an unreadable export from workbook that read fine but named the wrong
/// returns.
///
/// Every member carries the exact wire value the Oracle (<c>gst-defect-wire.json</c>), the server
/// (<c>GstReturnsController</c>), and the desktop Collector body (<c>GstDefectWire</c>) all
/// serialise to. A build that renames or deletes a member therefore breaks the other three: the
/// wire value is the contract, not the member name.
/// </summary>
public enum GstDefect
{
    /// <summary>Cannot be read as an Excel workbook at all  -  the crashed native driver.</summary>
    Unreadable = 0,
    /// <summary>No GSTIN found in either FILE DETAILS block.</summary>
    GstinMissing = 1,
    /// <summary>The GSTIN reads out of the card but is not shaped like a GSTIN.</summary>
    GstinInvalid = 2,
    /// <summary>No place of supply found.</summary>
    PlaceOfSupplyMissing = 3,
    /// <summary>The filing period is not shaped like a filing period.</summary>
    PeriodMalformed = 4,
    /// <summary>Readable well enough to find the two returns, but their filing periods disagree.</summary>
    ReturnsDisagree = 5,
    /// <summary>An aggregate-header HSN row that carries no tax line of its own.</summary>
    PhantomHsnRow = 6,
    /// <summary>
    /// An HSN row whose code cell is empty while a tax line is printed against it (found on a real
    /// third workbook, serial 2048, agent 0.6.6): the tax lines shift up a cell, so every header
    /// after HSN reads a value one position early, and the period reads out as "08-2025" instead of
    /// "052025".
    /// </summary>
    HsnCodeMissing = 7
}
