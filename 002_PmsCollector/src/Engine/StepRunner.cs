using System.Diagnostics;
using System.Drawing;
using PmsCollector.Core.Recipes;
using PmsCollector.Interop;
using PmsCollector.Vision;

namespace PmsCollector.Engine;

/// <summary>
/// Executes one step against the live screen. The sequence is always:
/// snapshot → act → settle → verify. A dead export window is found by
/// looking for it, not by asking the click to throw an exception.
/// </summary>
public sealed class StepRunner
{
    private readonly InputDriver _input;
    private readonly RecipeSet _recipes;
    private const int OutcomePollMs = 300;

    public StepRunner(InputDriver input, RecipeSet recipes)
    {
        _input = input;
        _recipes = recipes;
    }

    public StepOutcome Run(RecipeStep step, StepContext ctx)
    {
        try { return RunInner(step, ctx); }
        catch (FrameNotFoundException ex) { return new StepOutcome(false, ex.Message, 0, StepVerdict.Continue); }
    }

    /// <summary>
    /// Checks run in a fixed order: cell readback, then text readback, then outcomes or anchor. The
    /// first check that fails decides the result, and no later check runs.
    /// </summary>
    private StepOutcome RunInner(RecipeStep step, StepContext ctx)
    {
        // CALIBRATION STOP: a step that sends input has no business running while nothing on screen has
        // been recognised in this attempt and the step has no anchor of its own to test. Only when both
        // apply are we genuinely typing blind.
        if (RecipeActions.Mutates(step.Action) && ctx.SightedMatches == 0 && !HasTestableAnchor(step))
            return new StepOutcome(false,
                "calibration stop: this step sends input to MARG, and nothing on screen has been " +
                "recognised — no landmark has matched yet in this attempt and this step has no " +
                "template of its own that ships for this render profile. The engine cannot tell " +
                "which window it would be typing into, so it stopped. Screenshots were captured for " +
                "calibration; nothing was typed.",
                0, StepVerdict.Fail);

        Frame? before;
        byte[]? beforeCell = null;
        Rectangle cellRect = Rectangle.Empty;
        CellVerifySpec? cell = step.VerifyCell;

        if (cell is not null)
        {
            // SLOT READBACK VERIFICATION. The cell crop is kept next to the window frame: a change anywhere
            // in the window changes the whole-window frame, so only the crop shows whether the value landed.
            var region = ResolveRegion(cell.Region, ctx);
            cellRect = new Rectangle(region.X, region.Y, region.W, region.H);
            using var shot = ScreenCapture.CaptureVirtualScreen();
            // The whole-window frame is taken from the same capture as the crop, so settle and
            // readback both compare against one moment in time.
            before = Frame.FromBitmap(shot, Frame.GridWidth, Frame.GridHeight);
            beforeCell = RegionProbe.Extract(shot, cellRect);
            // A null crop means the region falls outside the virtual screen. The step returns
            // here, before any input is sent.
            if (beforeCell is null)
                return new StepOutcome(false,
                    $"region '{cell.Region}' ({cellRect.X},{cellRect.Y} {cellRect.Width}x{cellRect.Height}) " +
                    "is not inside this screen — the pack belongs to a different resolution", 0, StepVerdict.Continue);
        }
        else
        {
            before = StabilityDetector.Snapshot();
        }

        try
        {
            switch (step.Action)
            {
                case "click":
                    _input.Click(ResolvePoint(Required(step.Point, step, "point"), ctx));
                    break;

                case "clickRepeat":
                {
                    var point = ResolvePoint(Required(step.Point, step, "point"), ctx);
                    int count = ctx.ResolveCount(step);
                    for (int i = 0; i < count; i++)
                    {
                        _input.Click(point);
                        Thread.Sleep(step.GapMs);
                    }
                    break;
                }

                case "keys":
                {
                    // A keyboard message goes to whatever window has focus, which need not be MARG's. The
                    // focus point is clicked first so the keys reach MARG's own window.
                    var point = ResolvePoint(step.FocusPoint ?? "neutralFocus", ctx);
                    _input.SendKeys(Required(step.Sequence, step, "sequence"), point, step.GapMs);
                    break;
                }

                case "keysHere":
                    _input.SendKeysAtFocus(Required(step.Sequence, step, "sequence"), step.GapMs);
                    break;

                case "type":
                    _input.TypeText(
                        ResolvePoint(Required(step.Point, step, "point"), ctx),
                        ctx.ResolveText(step), step.ClearFirst, step.Overtype, step.SelectAll);
                    break;

                case "typeHere":
                    _input.TypeTextAtFocus(ctx.ResolveText(step), step.Overtype);
                    break;

                default:
                    return new StepOutcome(false, $"unknown action '{step.Action}'", 0, StepVerdict.Continue);
            }
        }
        catch (ForegroundLostException ex)
        {
            return new StepOutcome(false, ex.Message, 0, StepVerdict.Continue);
        }

        var sinceAction = Stopwatch.StartNew();
        // expectChange is dropped when a cell or text readback follows, because those checks
        // decide whether the value landed; typing that leaves the window frame unchanged must not
        // fail here first.
        var settle = StabilityDetector.WaitForSettle(before, step.Settle,
            expectChange: step.ExpectChange && step.VerifyCell is null && !step.VerifyText);

        // RE-CLICK ONCE IF THE CLICK WAS SWALLOWED. An inactive MARG window can take the first click as an
        // activation click, so the anchor does not appear; the point is clicked a second time.
        string? recheckNote = null;
        // An anchor whose template the pack does not ship counts as satisfied, so the re-click
        // only happens when a shipped anchor is really absent.
        if (step.ReclickIfSwallowed && step.Anchor is not null &&
            !AnchorSatisfied(step.Anchor, step.AnchorAt, ctx, out _))
        {
            var afterFirst = StabilityDetector.Snapshot();
            try { _input.Click(ResolvePoint(Required(step.Point, step, "point"), ctx)); }
            catch (ForegroundLostException ex)
            {
                return new StepOutcome(false, ex.Message, settle.ElapsedMs, StepVerdict.Continue);
            }
            // The outcome and anchor budgets are measured from the second click, so the re-click
            // gets a full settle budget of its own.
            sinceAction = Stopwatch.StartNew();
            // This settle starts from the snapshot taken after the first click, so the change it
            // waits for is the one made by the second click. Unlike the first settle, it keeps
            // ExpectChange even when a readback follows.
            settle = StabilityDetector.WaitForSettle(afterFirst, step.Settle, step.ExpectChange);
            recheckNote = "[re-clicked: the first click opened nothing]";
        }

        string? detail = null;
        if (cell is not null && beforeCell is not null)
        {
            var failed = VerifyCell(cell, beforeCell, cellRect, settle, out detail);
            if (failed is not null) return failed;
        }

        if (step.VerifyText)
        {
            var failed = VerifyText(step, ctx, settle, out detail);
            if (failed is not null) return failed;
        }

        var outcome = step.Outcomes.Count > 0
            ? ResolveOutcomes(step, ctx, settle, sinceAction)
            : PlainOutcome(step, ctx, settle, sinceAction);
        // A readback detail replaces any Detail the outcome already carried, such as a recovery or
        // popup note; the re-click note is then put in front of whatever remains.
        if (detail is not null)
            outcome = outcome with { Detail = detail };
        if (recheckNote is not null)
            return outcome with { Detail = Join(recheckNote, outcome.Detail) };
        return outcome;
    }

    // ── Resolution ───────────────────────────────────────────────────────────

    private PackPoint ResolvePoint(string name, StepContext ctx)
    {
        // $formatButton stands for a point the caller chooses per pass.
        if (name == "$formatButton")
            name = ctx.FormatButtonPoint ?? throw new InvalidDataException(
                "step point '$formatButton' used outside a format-parameterized tail pass");

        var (point, frame) = RecipeSet.SplitFrameRef(name);
        if (frame is null)
            return _recipes.Resolve(point);

        var delta = EnsureFrame(frame, ctx);
        var local = _recipes.Resolve(point);
        // Example: a local point (400,300) in a frame detected 12 right and 5 up of its
        // calibration becomes (412,295). Only the position shifts.
        return new PackPoint { X = local.X + delta.DeltaX, Y = local.Y + delta.DeltaY };
    }

    /// <summary>
    /// Resolves a named region, shifted by its frame's detected offset when the reference names a frame.
    /// </summary>
    private PackRegion ResolveRegion(string reference, StepContext ctx)
    {
        var (region, frame) = RecipeSet.SplitFrameRef(reference);
        if (frame is null) return _recipes.ResolveRegion(region);

        var delta = EnsureFrame(frame, ctx);
        var local = _recipes.ResolveRegion(region);
        return new PackRegion
        {
            X = local.X + delta.DeltaX,
            Y = local.Y + delta.DeltaY,
            W = local.W,
            H = local.H,
        };
    }

    /// <summary>Template-matches a frame near its calibrated position and caches the detected-origin delta
    /// for the rest of the attempt. A frame that cannot be found throws, before anything is typed at a
    /// coordinate it would shift.</summary>
    private (int DeltaX, int DeltaY) EnsureFrame(string frameName, StepContext ctx,
                                                 System.Drawing.Bitmap? screen = null)
    {
        // The first detected delta is reused for the rest of the attempt, so a window moved after
        // detection is not re-searched here. MatchAnchor on the frame's own template is the place
        // that refreshes it.
        if (ctx.FrameDeltas.TryGetValue(frameName, out var cached)) return cached;

        var frame = _recipes.Frames[frameName];
        using var template = AnchorImage.Load(_recipes, frame.Template);
        // A frame whose template the pack does not ship is treated as unmoved, and (0,0) is cached
        // for it.
        if (template is null) return ctx.FrameDeltas[frameName] = (0, 0);

        var calibrated = _recipes.Resolve(frame.At);
        bool ownScreen = screen is null;
        // The caller's capture is reused when given, so the frame is matched against the screen the
        // caller saw; only an own capture is disposed here.
        var bitmap = screen ?? ScreenCapture.CaptureVirtualScreen();
        try
        {
            var match = TemplateMatcher.FindNear(bitmap, template, new Point(calibrated.X, calibrated.Y),
                frame.SearchX, frame.SearchY, 0.75);
            if (match is null)
            {
                // Missing, moved beyond its search window, or covered: the engine cannot tell where MARG's
                // buttons are.
                throw new FrameNotFoundException(
                    $"MARG's '{frame.Template}' window is not where the recipes can find it — searched " +
                    $"±({frame.SearchX},{frame.SearchY}) around its calibrated position ({calibrated.X},{calibrated.Y}) " +
                    "with no match. The window may be closed, dragged far from where it was calibrated, " +
                    "or covered by another window.");
            }

            // Delta is the matched origin minus the calibrated origin, e.g. match (530,210)
            // against calibrated (520,200) gives (10,10).
            var delta = (match.X - calibrated.X, match.Y - calibrated.Y);
            ctx.FrameDeltas[frameName] = delta;
            // A successful frame match counts as a sighting, which lifts the calibration stop for
            // later steps.
            ctx.RecordSighting();
            return delta;
        }
        finally { if (ownScreen) bitmap.Dispose(); }
    }

    private StepOutcome PlainOutcome(RecipeStep step, StepContext ctx, SettleResult settle, Stopwatch sinceAction)
    {
        if (step.ExpectChange && step.VerifyCell is null && !step.VerifyText && !settle.Changed)
            return new StepOutcome(false,
                $"expected the screen to change but it did not (waited {step.Settle.MaxMs}ms)",
                settle.ElapsedMs, StepVerdict.Continue);

        // With an anchor the step is not done until the anchor shows: every pass takes a fresh screenshot,
        // until the anchor is there or the settle budget runs out.
        if (step.Anchor is not null)
        {
            while (true)
            {
                if (AnchorSatisfied(step.Anchor, step.AnchorAt, ctx, out var failure))
                    break;

                // The budget is measured from the action, not from the end of settle, so time
                // spent settling reduces the time left to wait for the anchor.
                if (sinceAction.ElapsedMilliseconds >= step.Settle.MaxMs)
                    return new StepOutcome(false, failure!, settle.ElapsedMs, StepVerdict.Continue);

                Thread.Sleep(OutcomePollMs);
            }
        }

        return new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.Continue);
    }

    /// <summary>
    /// The step typed into a known field; the field is read back and compared with what was typed.
    /// Keystrokes can reach MARG's window without reaching the control, leaving the old contents in place.
    /// </summary>
    private StepOutcome? VerifyText(RecipeStep step, StepContext ctx, SettleResult settle, out string? detail)
    {
        detail = null;
        // Both sides are trimmed and compared case-insensitively, so padding and letter case in
        // the field do not count as a mismatch.
        var typed = ctx.ResolveText(step).Trim();
        string? got;
        string? source;
        string? reason;
        try { got = _input.ReadControlText(ResolvePoint(Required(step.Point, step, "point"), ctx),
                                           out source, out reason); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new StepOutcome(false, "could not read the field back after typing '" + typed + "': " + ex.Message,
                settle.ElapsedMs, StepVerdict.Continue);
        }

        // A null result means the control could not be read; the reason from ReadControlText is
        // reported in its place.
        if (got is null)
            return new StepOutcome(false, "could not read the field back after typing '" + typed + "': " + reason,
                settle.ElapsedMs, StepVerdict.Continue);

        var read = got.Trim();
        detail = $"[read back '{read}' from {source}]";
        if (!string.Equals(read, typed, StringComparison.OrdinalIgnoreCase))
            return new StepOutcome(false,
                $"typed '{typed}' and the field now reads '{read}' ({source}) — the value did not land as typed, " +
                "so nothing that depends on it can be trusted", settle.ElapsedMs, StepVerdict.Continue,
                Detail: detail);
        return null;
    }

    /// <summary>
    /// Checks that a value typed into a cell-verified region actually landed, by comparing each character
    /// slot of the region now against the crop taken before the action.
    /// </summary>
    private StepOutcome? VerifyCell(CellVerifySpec cell, byte[] before, Rectangle rect,
                                    SettleResult settle, out string? detail)
    {
        detail = null;
        using var afterShot = ScreenCapture.CaptureVirtualScreen();
        var after = RegionProbe.Extract(afterShot, rect);
        if (after is null)
            return new StepOutcome(false, "region '" + cell.Region + "' left the screen mid-step (resolution changed?)",
                settle.ElapsedMs, StepVerdict.Continue);

        // Each character slot gets its own delta, so a value that changed only some positions is
        // still caught; any slot below MinDelta makes the step fail.
        var deltas = CellComparer.SlotDeltas(before, after, rect.Width, rect.Height, cell.Slots);
        var text = CellComparer.Describe(deltas);
        var stale = CellComparer.StaleSlots(deltas, cell);
        if (stale.Count > 0)
            return new StepOutcome(false,
                $"{cell.Message ?? "the value typed into '" + cell.Region + "' did not land"} — " +
                $"character position{(stale.Count > 1 ? "s" : "")} {string.Join(",", stale)} did not change " +
                $"(needed {cell.MinDelta:0.000} each, saw {text})",
                settle.ElapsedMs, StepVerdict.Continue);

        detail = text;
        return null;
    }

    // ── Outcome enumeration ──────────────────────────────────────────────────

    private StepOutcome ResolveOutcomes(RecipeStep step, StepContext ctx, SettleResult settle, Stopwatch sinceAction)
    {
        // Anchors recovered so far in this step. A second sighting of the same anchor means its recovery
        // did not work, so it is a failure, not another chance.
        var recovered = new HashSet<string>(StringComparer.Ordinal);
        string? recoveryNote = null;
        // sinceStep starts as the very stopwatch passed in, but it is replaced (not restarted)
        // after each recovery click, so the caller's sinceAction is never reset.
        var sinceStep = sinceAction;

        while (true)
        {
            bool progressed = false;
            // Only continue, noData and periodEmpty anchors whose template loaded are counted.
            // When none is present, the step cannot wait for success and resolves at once after
            // one sweep.
            int undelayedAnchors = 0;

            using (var screen = ScreenCapture.CaptureVirtualScreen())
            {
                // MARG window list and luma frame are computed at most once per sweep, and only when needed.
                LumaFrame? luma = null;
                IReadOnlyList<Core.Vision.MargTopWindow>? windows = null;

                foreach (var outcome in step.Outcomes)
                {
                    if (outcome.AlertText is not null)
                    {
                        // Answers MARG's own message box. Checked every sweep, so a box that opens late
                        // still gets its answer.
                        if (sinceStep.ElapsedMilliseconds < outcome.MinElapsedMs) continue;
                        var cleared = AnswerAlert(step, outcome, settle, recoveryNote);
                        if (cleared is not null) return cleared;
                        continue;
                    }

                    var bitmap = AnchorImage.Load(_recipes, outcome.Anchor!);
                    if (bitmap is null) continue;
                    try
                    {
                        // The counter goes up before the MinElapsedMs check, so a delayed success
                        // outcome still keeps the loop polling until its time comes.
                        if (outcome.Then is "continue" or "noData" or "periodEmpty") undelayedAnchors++;
                        // An outcome is not looked for before its minimum elapsed time.
                        if (sinceStep.ElapsedMilliseconds < outcome.MinElapsedMs) continue;
                        string? formPopupNote = null;
                        // Popup windows are searched first. The positioned or whole-screen match
                        // on the sweep's screenshot runs only when no popup holds the anchor.
                        var match = MatchInPopups(screen, bitmap, outcome.MinScore,
                                                  ctx, ref luma, ref windows,
                                                  out formPopupNote)
                                    ?? MatchAnchor(screen, bitmap, outcome.Anchor!, outcome.At, outcome.MinScore, ctx, out _);

                        if (match != null)
                        {
                            var note = Join(recoveryNote, formPopupNote);
                            switch (outcome.Then)
                            {
                                case "continue":
                                    return new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.Continue, Detail: note);

                                case "noData":
                                case "periodEmpty":
                                    // A matched outcome may carry a click point that closes what it matched.
                                    if (outcome.ClickPoint is not null)
                                    {
                                        try { _input.Click(ResolvePoint(outcome.ClickPoint, ctx)); }
                                        catch (ForegroundLostException ex)
                                        { return new StepOutcome(false, ex.Message, settle.ElapsedMs, StepVerdict.Continue); }

                                        StabilityDetector.WaitForSettle(StabilityDetector.Snapshot(), step.Settle, expectChange: false);
                                        note = Join(note, "[closed with " + outcome.ClickPoint + "]");
                                    }

                                    return outcome.Then == "noData"
                                        ? new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.NoData,
                                            Message: outcome.Message ?? "MARG reported no records (matched anchor '" + outcome.Anchor + "')", Detail: note)
                                        : new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.PeriodEmpty,
                                            Message: outcome.Message ?? "this period has nothing in it (matched anchor '" + outcome.Anchor + "')", Detail: note);

                                case "fail":
                                    return new StepOutcome(false,
                                        outcome.Message ?? "MARG refused this step (matched anchor '" + outcome.Anchor + "')",
                                        settle.ElapsedMs, StepVerdict.Fail);

                                case "refuse":
                                    return new StepOutcome(false,
                                        outcome.Message ?? "MARG refused this export (matched anchor '" + outcome.Anchor + "')",
                                        settle.ElapsedMs, StepVerdict.Fail,
                                        RefusalStatus: outcome.Status);

                                case "clickRecheck":
                                    // THE ONLY RECOVERY THAT MAY CLICK. Ends the attempt if it fires twice on
                                    // one anchor.
                                    if (!recovered.Add(outcome.Anchor!))
                                        return new StepOutcome(false,
                                            "'" + outcome.Anchor + "' reappeared after its recovery click — " +
                                            "the interruption is structural, not transient", settle.ElapsedMs, StepVerdict.Fail);

                                    try { _input.Click(ResolvePoint(outcome.ClickPoint, ctx)); }
                                    catch (ForegroundLostException ex)
                                    { return new StepOutcome(false, ex.Message, settle.ElapsedMs, StepVerdict.Continue); }

                                    StabilityDetector.WaitForSettle(StabilityDetector.Snapshot(), step.Settle, expectChange: false);
                                    recoveryNote = Join(recoveryNote, $"[recovered: '{outcome.Anchor}' matched, clicked {outcome.ClickPoint}]");
                                    progressed = true;
                                    // After a recovery, outcomes with a MinElapsedMs and the
                                    // overall budget are measured again from the recovery click.
                                    sinceStep = Stopwatch.StartNew();
                                    break;

                                default:
                                    return new StepOutcome(false,
                                        $"recipe error: outcome '{outcome.Anchor}' has unknown then-value '{outcome.Then}'",
                                        settle.ElapsedMs, StepVerdict.Continue);
                            }

                            // This break leaves the foreach only; the disposal in finally still
                            // runs for the current bitmap.
                            if (progressed) break;   // restart the sweep: the screen just moved
                        }
                    }
                    finally { bitmap?.Dispose(); }
                }
            }

            if (progressed) continue;   // jumps back to the top of the while loop

            if (undelayedAnchors == 0)
            {
                // As in PlainOutcome, a cell or text readback that passed has already shown the
                // value landed, so ExpectChange is not asked of the screen as well.
                if (step.ExpectChange && step.VerifyCell is null && !step.VerifyText && !settle.Changed)
                    return new StepOutcome(false,
                        $"expected the screen to change but it did not (waited {step.Settle.MaxMs}ms)",
                        settle.ElapsedMs, StepVerdict.Continue);
                return new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.Continue,
                    Detail: recoveryNote);
            }

            // The deadline is checked only after a full sweep, so one slow sweep can overrun MaxMs
            // by its own duration.
            if (sinceStep.ElapsedMilliseconds >= step.Settle.MaxMs) break;
            Thread.Sleep(OutcomePollMs);
        }

        return new StepOutcome(false,
            $"none of this step's expected outcomes appeared on screen within {step.Settle.MaxMs}ms " +
            $"(looked for: {string.Join(", ", step.Outcomes.Select(o => o.Describe()))})" +
            $"{(recoveryNote is null ? "" : " " + recoveryNote)}",
            settle.ElapsedMs, StepVerdict.Continue);
    }

    /// <summary>
    /// Answers a MARG message box that an alert outcome matches and turns it into that outcome's verdict.
    /// </summary>
    private StepOutcome? AnswerAlert(RecipeStep step, StepOutcomeSpec outcome, SettleResult settle, string? recheckNote)
    {
        var text = MargAlert.Showing(_input.MargProcessId, outcome.AlertMatches);
        if (text is null) return null;

        // Answer keys go to the neutral focus point with a fixed gap of 100 ms between keys,
        // whatever the step's own GapMs is.
        try { _input.SendKeys(outcome.Answer!, _recipes.Resolve("neutralFocus"), 100); }
        catch (ForegroundLostException ex) { return new StepOutcome(false, ex.Message, settle.ElapsedMs, StepVerdict.Continue); }

        StabilityDetector.WaitForSettle(StabilityDetector.Snapshot(), step.Settle, expectChange: false);
        // The box is looked for again after answering. If it is still showing, that goes into the
        // detail, but the verdict stays the same.
        var answered = MargAlert.Showing(_input.MargProcessId, outcome.AlertMatches) is not null;
        var detail = Join(recheckNote, "[MARG said \"" + text + "\" — answered " + outcome.Answer + (answered ? ", and the box is STILL up" : "") + "]");

        var message = outcome.Message ?? "MARG said \"" + text + "\"";
        return outcome.Then switch
        {
            "refuse" => new StepOutcome(false, message, settle.ElapsedMs, StepVerdict.Fail, Detail: detail, RefusalStatus: outcome.Status),
            "fail" => new StepOutcome(false, message, settle.ElapsedMs, StepVerdict.Fail, Detail: detail),
            "noData" => new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.NoData, Message: message, Detail: detail),
            "periodEmpty" => new StepOutcome(true, null, settle.ElapsedMs, StepVerdict.PeriodEmpty, Message: message, Detail: detail),
            _ => new StepOutcome(false, "recipe error: alert outcome with then '" + outcome.Then + "'", settle.ElapsedMs, StepVerdict.Continue),
        };
    }

    /// <summary>
    /// Finds an outcome anchor inside one of MARG's popup windows, using the screenshot the sweep already took.
    /// </summary>
    private Vision.TemplateMatch? MatchInPopups(System.Drawing.Bitmap screen,
                                                System.Drawing.Bitmap template, double minScore,
                                                StepContext ctx,
                                                ref LumaFrame? luma,
                                                ref IReadOnlyList<Core.Vision.MargTopWindow>? windows,
                                                out string? note)
    {
        note = null;
        windows ??= _input.MargTopWindows();
        // Popups is asked first so the luma conversion of the whole screen is skipped when no
        // popup is big enough for the template. The window list is still fetched, at most once per
        // sweep.
        if (Core.Vision.OutcomeLocator.Popups(windows, template.Width, template.Height).Count == 0) return null;

        // The screen's luma frame is cached through the ref parameter and shared by every outcome
        // in the sweep; the template's luma is rebuilt on every call.
        luma ??= Vision.Luma.FromBitmap(screen);
        var needle = Vision.Luma.FromBitmap(template);
        var hit = Core.Vision.OutcomeLocator.FindInPopups(luma.Pixels, luma.Width, luma.Height,
                                                          needle.Pixels, needle.Width, needle.Height, windows, minScore);
        if (hit is null) return null;

        var (found, popup) = hit.Value;
        ctx.RecordSighting();
        note = $"[outcome found inside MARG popup window {popup.ClassName} " +
               $"({popup.Rect.X},{popup.Rect.Y} {popup.Rect.Width}x{popup.Rect.Height}) " +
               $"at ({found.X},{found.Y}) score {found.Score:0.000}]";
        return new Vision.TemplateMatch(found.X, found.Y, found.Score);
    }

    private static string? Join(string? a, string? b)
        => a is null ? b : b is null ? a : a + " " + b;

    private bool AnchorSatisfied(string anchorName, string? anchorAt, StepContext ctx, out string failure)
    {
        failure = null!;
        using var template = AnchorImage.Load(_recipes, anchorName);
        // An anchor whose template the pack does not ship passes. Every check that relies on
        // anchors therefore only proves something for templates the pack ships.
        if (template is null) return true;

        using var screen = ScreenCapture.CaptureVirtualScreen();
        // A null failure after a null match counts as satisfied. With the shown MatchAnchor this
        // never happens, because every null return sets failure.
        return MatchAnchor(screen, template, anchorName, anchorAt, 0.75, ctx, out failure) is not null || failure is null;
    }

    /// <summary>
    /// Matches an anchor: anywhere on screen when it has no position, inside its frame's search band when it
    /// is that frame's own template, and otherwise at its position shifted by the frame's detected offset.
    /// </summary>
    private TemplateMatch? MatchAnchor(System.Drawing.Bitmap screen, System.Drawing.Bitmap template,
                                       string anchorName, string? anchorAtRef, double minScore,
                                       StepContext ctx, out string failure)
    {
        failure = null!;

        if (anchorAtRef is null)
        {
            var any = TemplateMatcher.FindBest(screen, template, minScore);
            if (any is null) { failure = "anchor '" + anchorName + "' not found on screen"; return any; }
            ctx.RecordSighting();
            return any;
        }

        var (pointName, frame) = RecipeSet.SplitFrameRef(anchorAtRef);
        var point = _recipes.Resolve(pointName);

        // When anchorAt names the frame that OWNS this anchor, search that frame's search band around the
        // calibrated position — the anchor is allowed to move WITH its frame.
        if (frame is not null)
        {
            var owner = _recipes.Frames[frame];

            // Only a frame's own template may move within its search band; a match refreshes that
            // frame's cached delta for the rest of the attempt.
            if (owner.Template == anchorName)
            {
                var match = TemplateMatcher.FindNear(screen, template, new Point(point.X, point.Y),
                    owner.SearchX, owner.SearchY, minScore);
                if (match is null)
                {
                    failure = $"expected '{anchorName}' within ±({owner.SearchX},{owner.SearchY}) of " +
                              $"({point.X},{point.Y}) and it is not there — the previous action did not land";
                    return null;
                }

                ctx.FrameDeltas[frame] = (match.X - point.X, match.Y - point.Y);
                ctx.RecordSighting();
                return match;
            }

            // Not the owner's own anchor: it sits at a fixed point shifted by the owner's detected offset.
            var (ownerDx, ownerDy) = EnsureFrame(frame, ctx, screen);
            point = new PackPoint { X = point.X + ownerDx, Y = point.Y + ownerDy };
        }

        // Any other positioned anchor must match exactly at its point after any frame offset is
        // applied; it does not get a search band.
        var positioned = TemplateMatcher.FindAt(screen, template, new Point(point.X, point.Y), minScore);
        if (positioned is null) { failure = $"expected '{anchorName}' at ({point.X},{point.Y}) and it is not there — the previous action did not land"; return positioned; }
        ctx.RecordSighting();
        return positioned;
    }

    /// <summary>
    /// True when this step has an anchor of its own, or an outcome anchor, that the pack ships.
    /// </summary>
    private bool HasTestableAnchor(RecipeStep step)
        => (step.Anchor is not null && _recipes.HasAnchor(step.Anchor)) ||
           step.CropOutcomes().Any(o => _recipes.HasAnchor(o.Anchor));

    private static string Required(string? value, RecipeStep step, string field)
        => value ?? throw new InvalidDataException($"step action '{step.Action}' requires '{field}'");
}

/// <summary>
/// Thrown when a frame's calibrated template has no match within its search window. Every point derived
/// from that frame would be unusable.
/// </summary>
public sealed class FrameNotFoundException : Exception
{
    public FrameNotFoundException(string message) : base(message) { }
}
