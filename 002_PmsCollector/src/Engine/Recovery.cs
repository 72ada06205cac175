using PmsCollector.Core.Office;
using PmsCollector.Core.Recipes;
using PmsCollector.Interop;
using PmsCollector.Vision;

namespace PmsCollector.Engine;

/// <summary>
/// A run may start at any outer layer of MARG's UI — inside Excel, in a
/// grid, in a viewer, on the main menu. <c>ResetToMainMenu</c> returns to
/// the main menu before a run starts, in this order:
/// <list type="number">
/// <item>The open-Excel alert is answered. Yes is given only after our own
/// Excel is reaped. No is given when a person's Excel is still open.</item>
/// <item>Known popups are answered.</item>
/// <item>The exit confirm is dismissed.</item>
/// <item>The GST summary is closed.</item>
/// <item>A leftover Cursor grid is closed.</item>
/// <item>Esc is pressed twice.</item>
/// </list>
/// Every dismissal is gated by evidence: the exit-confirm template, the
/// GST-summary caption template, or a grid close-x confirmed by its own
/// titlebar.
/// </summary>
public static class Recovery
{
    private const string C2rFrameName = "c2r";

    /// <summary>
    /// MARG's exit-confirm popup ("Yes/No to exit"), which Esc on the main
    /// menu opens. It is answered No.
    /// </summary>
    private const string ExitConfirmTemplate = "exit-confirm-msgbox";
    private const string ExitConfirmAt = "anchor.exitConfirmMsgBox";
    private const int ExitConfirmSearch = 160;

    /// <summary>
    /// MARG's "GST Summary" caption, shown while its modal window is open.
    /// </summary>
    private const string GstSummaryTemplate = "gst-summary-caption";
    private const string GstSummaryAt = "anchor.gstSummaryCaption";

    /// <summary>
    /// The exit confirm that opens when the GST summary window itself is
    /// closed. It is template-gated like <see cref="ExitConfirmTemplate"/>,
    /// under its own template and anchor.
    /// </summary>
    private const string GstExitConfirmTemplate = "gst-summary-exit-confirm";
    private const string GstExitConfirmAt = "anchor.gstSummaryExitConfirm";

    /// <summary>
    /// The summary window's own close-x.
    /// </summary>
    private const string GstCloseX = "gst.summaryCloseX";

    /// <summary>
    /// The point the summary's exit confirm is answered at.
    /// </summary>
    private const string GstExitConfirmBody = "gst.summaryExitConfirmBody";

    /// <summary>
    /// The name the per-install grid close target is stored under.
    /// </summary>
    public const string GridClosePointName = "tail.gridCloseX";

    /// <summary>
    /// Best-effort reset to MARG's main menu on the current monitor. A lost
    /// foreground stops the sweep and is logged rather than thrown.
    /// <paramref name="log"/> lets a failed recovery be diagnosed later.
    /// </summary>
    public static void ResetToMainMenu(
        InputDriver input, RecipeSet recipes, Action<string>? log = null,
        ExcelGate? excel = null)
    {
        try
        {
            AnswerExcelOpenAlert(input, recipes, excel, log);
            AnswerKnownAlerts(input, recipes, log);
            DismissExitConfirm(input, recipes, log);
            CloseGstSummaryIfPresent(input, recipes, log);
            CloseCursorGridIfPresent(input, recipes, log);
            // Both Esc presses go to the same neutral point, and each waits 700 ms so MARG can
            // close one layer before the next press.
            var focus = recipes.Resolve("neutralFocus");
            input.SendKeys("ESC", focus);
            Thread.Sleep(700);
            input.SendKeys("ESC", focus);
            Thread.Sleep(700);
            // Second pass: Esc on the main menu may have opened the exit
            // confirm. It is template-gated, so a healthy recovery never
            // pays for it.
            DismissExitConfirm(input, recipes, log);
            // The GST confirm is answered again only when its answer point is calibrated, because
            // Esc may have opened it after the summary closed.
            if (recipes.Pack.Points.ContainsKey(GstExitConfirmBody))
            {
                AnswerGstExitConfirm(input, recipes, log);
            }
        }
        catch (ForegroundLostException ex)
        {
            // MARG lost the foreground mid-sweep: stop and say so.
            log?.Invoke($"[recover] reset stopped early: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes MARG's exit popup if it is open. It is gated by evidence (the
    /// template), because an unconfirmed key could answer a dialog that is
    /// not MARG's exit confirm.
    /// </summary>
    private static void DismissExitConfirm(
        InputDriver input, RecipeSet recipes, Action<string>? log)
    {
        if (FindOnScreen(recipes, ExitConfirmTemplate, ExitConfirmAt,
                ExitConfirmSearch, ExitConfirmSearch) is null)
        {
            return;
        }

        // No keeps MARG running. Yes would exit the program the run is about to drive.
        input.SendKeys("N", recipes.Resolve("neutralFocus"));
        Thread.Sleep(500);
        log?.Invoke("[recover] dismissed MARG's exit-confirm popup (pressed No)");
    }

    /// <summary>
    /// Answers MARG's "Close Excel?" alert. This run's own Excel is closed
    /// first. Yes is given only when no other Excel is running. Any Excel
    /// that is still open belongs to a person, and then the answer is No.
    /// </summary>
    private static void AnswerExcelOpenAlert(
        InputDriver input, RecipeSet recipes, ExcelGate? excel, Action<string>? log)
    {
        var title = MargAlert.Showing(input.MargProcessId, ExcelOrphan.IsExcelOpenAlert);
        if (title is null)
        {
            return;
        }
        // A no-op sink stands in for a missing log, because the reap calls need a non-null writer.
        var note = log ?? (_ => { });
        // Without a gate the reaper runs directly with the same reason text, so the alert is still
        // answered after our windows are gone.
        if (excel is not null)
        {
            // Everything of ours must be closed first.
            excel.ClearOurs(note, "MARG asked to close Excel");
        }
        else
        {
            // Direct invocations without the lifecycle gate reap directly.
            ExcelReaper.Reap(note, "MARG asked to close Excel");
        }
        // The count is taken after our own Excel is reaped, so any Excel still running is counted
        // as a person's, and Yes is sent only when that count is zero.
        var people = ExcelReaper.RunningCount();
        input.SendKeys(people == 0 ? "Y" : "N", recipes.Resolve("neutralFocus"));
        Thread.Sleep(700);
        log?.Invoke(people == 0
            ? $"[recover] answered Yes to MARG's \"{title}\" — only this run's own Excel was open, and it is closed"
            : $"[recover] answered No to MARG's \"{title}\" — {people} Excel window(s) belong to a person and stay open");
    }

    /// <summary>
    /// Answers the first MARG alert that any recipe step declares an answer
    /// for.
    /// </summary>
    private static void AnswerKnownAlerts(
        InputDriver input, RecipeSet recipes, Action<string>? log)
    {
        // Outcomes from every step of every report are scanned in recipe order, and only the first
        // alert found showing is answered, so only one popup is cleared per reset.
        foreach (var spec in recipes.Reports
                     .SelectMany(r => r.AllSteps())
                     .SelectMany(st => st.Outcomes)
                     .Where(o => o.AlertText is not null))
        {
            var title = MargAlert.Showing(input.MargProcessId, spec.AlertMatches);
            if (title is null)
            {
                continue;
            }
            input.SendKeys(spec.Answer, recipes.Resolve("neutralFocus"));
            Thread.Sleep(700);
            log?.Invoke($"[recover] answered {spec.Answer} to MARG's \"{title}\"");
            // Returning here leaves any further popups to the later sweep steps and the Esc
            // presses.
            return;
        }
    }

    /// <summary>
    /// Closes MARG's GST summary popup if it is open. It uses the window's
    /// own close-x, never an unconfirmed Esc, and gives up after three
    /// tries.
    /// </summary>
    private static void CloseGstSummaryIfPresent(
        InputDriver input, RecipeSet recipes, Action<string>? log)
    {
        // Both the close-x and the confirm body must be calibrated. Without either point the
        // summary is left open rather than closed with unconfirmed input.
        if (!recipes.Pack.Points.ContainsKey(GstCloseX) ||
            !recipes.Pack.Points.ContainsKey(GstExitConfirmBody))
        {
            return;
        }
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // First: answer the exit confirm wherever it already stands.
            AnswerGstExitConfirm(input, recipes, log);
            // The caption is searched only 12 pixels either way, so a summary that opened far from
            // its calibrated spot counts as absent.
            if (FindOnScreen(recipes, GstSummaryTemplate, GstSummaryAt, 12, 12) is null)
            {
                return;
            }
            // Then: click the close-x and answer the confirm it opens. Esc
            // is pressed only when no confirm appeared.
            input.Click(recipes.Resolve(GstCloseX));
            Thread.Sleep(700);
            // Esc is sent only when no confirm appeared after the click, so a standing confirm is
            // never answered with Esc.
            if (!AnswerGstExitConfirm(input, recipes, log))
            {
                input.SendKeys("ESC", recipes.Resolve("neutralFocus"));
                Thread.Sleep(700);
            }
        }
        // The summary is checked again after the third try, and a summary still open is logged
        // rather than thrown.
        if (FindOnScreen(recipes, GstSummaryTemplate, GstSummaryAt, 12, 12) is not null)
        {
            log?.Invoke("[recover] MARG's GST summary is STILL open after three tries — the next recipe will find its menu covered");
        }
    }

    /// <summary>
    /// Answers Yes to MARG's GST summary exit confirm if it is standing.
    /// Returns whether it answered.
    /// </summary>
    private static bool AnswerGstExitConfirm(
        InputDriver input, RecipeSet recipes, Action<string>? log)
    {
        if (FindOnScreen(recipes, GstExitConfirmTemplate, GstExitConfirmAt,
                40, 40) is null)
        {
            return false;
        }
        input.SendKeys("Y", recipes.Resolve(GstExitConfirmBody));
        Thread.Sleep(700);
        log?.Invoke("[recover] closed MARG's GST summary (answered Yes to its exit confirm)");
        return true;
    }

    /// <summary>
    /// Closes a Cursor-to-Report window only when its titlebar is confirmed
    /// on screen. An unconfirmed close point could be a click on MARG's own
    /// window.
    /// </summary>
    private static void CloseCursorGridIfPresent(
        InputDriver input, RecipeSet recipes, Action<string>? log)
    {
        var templateName = "c2r-titlebar";
        var anchor = "anchor.c2rTitlebar";
        // The pack's frame metadata overrides the built-in template and
        // search footprint when present.
        var searchX = 220;
        var searchY = 220;
        // Every field of the frame replaces the built-in value, so a pack frame must carry its own
        // template, anchor and search footprint.
        if (recipes.Frames.TryGetValue(C2rFrameName, out var frame))
        {
            templateName = frame.Template;
            anchor = frame.At;
            searchX = frame.SearchX;
            searchY = frame.SearchY;
        }
        // Repeats while confirmed: a leftover grid can be stacked under
        // another one.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var found = FindOnScreen(recipes, templateName, anchor, searchX, searchY);
            if (found is null)
            {
                return;
            }
            // The close point is calibrated against the nominal frame. The
            // grid may have opened elsewhere, so the close point is shifted
            // by the titlebar's found displacement.
            var close = recipes.Resolve(GridClosePointName);
            // The found displacement is added to the calibrated close point: a close point at
            // (900, 120) with the titlebar found at (+12, +10) is clicked at (912, 130).
            input.Click(new PackPoint { X = close.X + found.Value.X, Y = close.Y + found.Value.Y });
            Thread.Sleep(500);
            // A (0, 0) displacement means the grid sat exactly where it was calibrated, so no
            // offset is logged.
            log?.Invoke(found.Value == (0, 0)
                ? "[recover] closed a leftover Cursor-to-Report window"
                : $"[recover] closed a leftover Cursor-to-Report window (found {found.Value.X:+0;-0},{found.Value.Y:+0;-0} from calibration)");
        }
    }

    /// <summary>
    /// Finds a template near its calibrated anchor point. Returns the
    /// displacement from that anchor, or null when the template is absent.
    /// </summary>
    private static (int X, int Y)? FindOnScreen(
        RecipeSet recipes, string templateName, string atPoint,
        int searchX, int searchY)
    {
        // A template missing from the pack counts as "not on screen", so every dismissal it gates
        // is skipped.
        using var template = AnchorImage.Load(recipes, templateName);
        if (template is null)
        {
            return null;
        }
        var expected = recipes.Resolve(atPoint);
        // The whole virtual screen is captured, so the anchor coordinates are virtual-screen
        // coordinates and may be negative on a multi-monitor desk.
        using var screen = ScreenCapture.CaptureVirtualScreen();
        var match = TemplateMatcher.FindNear(screen, template,
            new System.Drawing.Point(expected.X, expected.Y), searchX, searchY);
        // The displacement is the match minus the anchor: a match at (512, 310) for an anchor at
        // (500, 300) returns (12, 10), and a match exactly on the anchor returns (0, 0).
        return match is null ? null : (match.X - expected.X, match.Y - expected.Y);
    }
}
