using PmsCollector.Core.Recipes;
using PmsCollector.Core.Vision;
using PmsCollector.Interop;

namespace PmsCollector.Vision;

/// <summary>
/// Watches the screen to decide when a navigation step has settled (plateau:
/// three consecutive diffs within 0.4%).
/// </summary>
public static class StabilityDetector
{
    private const int PollIntervalMs = 120;
    private const double PlateauSpread = 0.004;     // plateau test (max-min < 0.4%)
    // The change threshold (0.5%) errs on the side of never missing one click's growth of the
    // page (~3-5% of a cell changing); that is sensitive enough for a banner or a page feed.
    private const double ChangeThreshold = 0.005;
    private const int ChangeTilesX = 8;
    private const int ChangeTilesY = 8;
    private const int PlateauWindow = 3;            // the plateau window is 3 samples
    /// <summary>
    /// The top 6% and bottom 10% of each frame are excluded from every diff here.
    /// </summary>
    private const double IgnoreTopFrac = 0.06;
    private const double IgnoreBottomFrac = 0.10;
    private const double QuietThreshold = 0.001;
    private const int QuietPolls = 3;

    public static Frame Snapshot()
    {
        using var bmp = ScreenCapture.CaptureVirtualScreen();
        return Frame.FromBitmap(bmp);
    }

    /// <summary>
    /// For actions with no detectable state anchors (key holds / scrolls), wait until
    /// the screen has stopped changing. 3 consecutive ~0% diffs, capped at maxMs.
    /// </summary>
    public static (bool settled, int elapsedMs) WaitForQuiet(int maxMs = 8000, int minMs = 200)
    {
        long start = Environment.TickCount64;
        // Elapsed time counts from before this sleep, so minMs uses up part of maxMs.
        Thread.Sleep(Math.Max(0, minMs));     // let the action start taking effect
        var last = Snapshot();
        int quietStreak = 0;
        while (Environment.TickCount64 - start < maxMs)
        {
            Thread.Sleep(PollIntervalMs);
            var cur = Snapshot();
            // A single noisy poll resets the streak, so three back-to-back quiet diffs are needed,
            // which is about 360 ms at the 120 ms poll rate.
            quietStreak = cur.DiffTo(last, IgnoreTopFrac, IgnoreBottomFrac) < QuietThreshold
                ? quietStreak + 1 : 0;
            last = cur;
            if (quietStreak >= QuietPolls)
                return (true, (int)(Environment.TickCount64 - start));
        }
        return (false, (int)(Environment.TickCount64 - start));
    }

    /// <summary>
    /// Waits until the screen changes from <paramref name="preAction"/> (when
    /// <paramref name="expectChange"/>) and then plateaus. Returns whether the
    /// screen stabilized within MaxMs, whether an expected change was observed,
    /// and the elapsed time.
    /// </summary>
    public static SettleResult WaitForSettle(Frame preAction, SettleSpec settle, bool expectChange)
    {
        long start = Environment.TickCount64;
        Thread.Sleep(Math.Max(0, settle.MinMs));     // let the action start taking effect

        var recent = new Queue<double>();
        bool observedChange = false;
        // The first frame is checked against preAction right away, so a change that finishes
        // during MinMs is still counted.
        var last = Snapshot();
        // Counts as "changed" when any ChangeTilesX x ChangeTilesY tile moved beyond
        // the threshold.
        observedChange |= last.MaxTileDiff(preAction, ChangeTilesX, ChangeTilesY,
            IgnoreTopFrac, IgnoreBottomFrac) >= ChangeThreshold;

        while (Environment.TickCount64 - start < settle.MaxMs)
        {
            Thread.Sleep(PollIntervalMs);
            var cur = Snapshot();
            // Every frame is compared with preAction, not with the previous frame, so a slow
            // change that builds up over time is still detected.
            observedChange |= cur.MaxTileDiff(preAction, ChangeTilesX, ChangeTilesY,
                IgnoreTopFrac, IgnoreBottomFrac) >= ChangeThreshold;
            double diff = cur.DiffTo(last, IgnoreTopFrac, IgnoreBottomFrac);
            recent.Enqueue(diff);
            // The queue is kept at the last three frame-to-frame diffs.
            if (recent.Count > PlateauWindow) recent.Dequeue();
            last = cur;

            // Steady but nonzero motion also counts as a plateau; for example, diffs of 0.020,
            // 0.021 and 0.022 have a spread of 0.002, which is under 0.004.
            if (recent.Count == PlateauWindow
                && recent.Max() - recent.Min() < PlateauSpread)
            {
                // settled; if change was expected but never observed, keep waiting
                if (observedChange || !expectChange)
                    return new SettleResult(true, observedChange,
                        (int)(Environment.TickCount64 - start));
            }
        }

        return new SettleResult(false, observedChange,
            (int)(Environment.TickCount64 - start));
    }
}

public sealed record SettleResult(bool Stable, bool Changed, int ElapsedMs)
{
    /// <summary>
    /// A stable result can still have Changed false when no change was expected.
    /// </summary>
    public bool TimedOut => !Stable;
}
