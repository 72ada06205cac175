namespace PmsCollector.Editions;

/// <summary>
/// The base of the surfaces that paint themselves in <see cref="Brand"/> colours (the QR panel, the
/// field window's step trail): user-painted and double-buffered, so a redraw never flashes the
/// system's grey first.
/// </summary>
internal abstract class BrandCanvas : Control
{
    protected BrandCanvas()
    {
        // All painting happens in OnPaint into an off-screen buffer; the background is not erased
        // separately (the flicker on resize), and a resize repaints the whole surface.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Brand.Card;
        ForeColor = Brand.Ink;
    }
}
