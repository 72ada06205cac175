using System.Threading;
using PmsCollector.Core;
using PmsCollector.Editions;

namespace PmsCollector.Ui;

/// <summary>
/// The last thing a failed window launch shows: what went wrong, in one line, and where the crash
/// report was written, in a box the person can select and copy for support.
/// </summary>
internal sealed class CrashForm : Form
{
    /// <summary>
    /// Shows the modal and returns once it is closed. Safe from any thread: a thread that cannot host
    /// a window (a pool or finaliser thread reporting an unhandled exception) gets a fresh STA thread
    /// with its own message loop, and waits for it.
    /// </summary>
    internal static void Show(Exception ex, string? reportPath)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            Run(ex, reportPath);
            return;
        }

        var ui = new Thread(() =>
        {
            // The caller's catch cannot reach this thread; a failure here would end the process
            // before the person reads anything, and the report file is the fallback.
            try { Run(ex, reportPath); }
            catch (Exception) { }
        }) { Name = "crash-window", IsBackground = false };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Waiting keeps the failing thread, and so the process, alive until the person has read it.
        ui.Join();
    }

    private static void Run(Exception ex, string? reportPath)
    {
        using var form = new CrashForm(ex, reportPath);
        // ShowDialog runs a modal loop of its own, whether or not this thread already has one.
        form.ShowDialog();
    }

    private readonly Font _heading = Brand.BodyStrong;
    private readonly Font _body = Brand.Caption;

    private CrashForm(Exception ex, string? reportPath)
    {
        Text = "Obtafen — the collector stopped";
        ClientSize = new Size(560, 270);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The main window may be gone or frozen behind it; the report must not open unseen.
        TopMost = true;
        BackColor = Brand.Card;
        ForeColor = Brand.Ink;

        var heading = new Label
        {
            Text = "The collector had to stop.",
            Font = _heading,
            AutoSize = false,
        };
        heading.SetBounds(20, 16, 520, 30);

        var what = new Label
        {
            Text = $"{ex.GetType().Name}: {ex.Message}",
            Font = _body,
            ForeColor = Brand.InkSecondary,
            AutoSize = false,
        };
        what.SetBounds(20, 50, 520, 56);

        var where = new Label
        {
            Text = reportPath is null
                ? "No crash report could be written. The launch log has the last steps:"
                : "A crash report was written. Send this file to Obtafen support:",
            Font = _body,
            AutoSize = false,
        };
        where.SetBounds(20, 112, 520, 44);

        // A read-only box rather than a label, so the path can be selected and copied.
        var path = new TextBox
        {
            Text = reportPath ?? CollectorPaths.LaunchLog,
            ReadOnly = true,
            Font = _body,
            BackColor = Brand.Sunken,
        };
        path.SetBounds(20, 160, 520, 28);

        var close = new Button { Text = "Close", DialogResult = DialogResult.OK };
        close.SetBounds(440, 218, 100, 32);
        AcceptButton = close;
        CancelButton = close;
        // Focus on Close rather than the path, so nothing opens pre-selected.
        Shown += (_, _) => close.Select();

        Controls.AddRange(new Control[] { heading, what, where, path, close });
    }

    protected override void Dispose(bool disposing)
    {
        // Brand hands out a new Font on every read; these two are this window's to release.
        if (disposing)
        {
            _heading.Dispose();
            _body.Dispose();
        }
        base.Dispose(disposing);
    }
}
