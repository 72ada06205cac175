using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using PmsCollector.Core.Office;

namespace PmsCollector.Interop;

/// <summary>
/// Finds and closes the EXCEL.EXE processes that an answered Office alert left
/// airborne.
/// </summary>
/// <remarks>
/// A process command line does not carry its workbook, so <i>which</i> window
/// is the orphan cannot be read off the process. The title is what identifies
/// it, and the title can answer for a person's spreadsheet as well as for
/// MARG's export — see ExcelOrphan.IsOrphan.
/// </remarks>
public static class ExcelReaper
{
    private const string ProcessName = "EXCEL";
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    private static ExcelProcessInfo Describe(Process proc) =>
        new(proc.Id, TitleOf(proc), HandleOf(proc), WorkbookWindowsOf(proc.Id));

    public static int Reap(Action<string> log, string why,
                           ISet<string>? ourWorkbooks = null)
    {
        var reaped = 0;
        var ourExports = new List<string>();
        var people = new List<string>();
        try
        {
            foreach (var proc in Process.GetProcessesByName(ProcessName))
            {
                using (proc)
                {
                    try
                    {
                        proc.Refresh();
                        // Judged one process at a time so an exception on one PID skips only that
                        // PID.
                        var verdict = ExcelOrphan
                            .Judge(new[] { Describe(proc) }, ourWorkbooks)[0];
                        if (!verdict.Kill)
                        {
                            people.Add($"PID {verdict.Process.Pid} '{verdict.Process.MainWindowTitle}'");
                            continue;
                        }
                        proc.Kill();
                        // Counted only when the exit is confirmed within five seconds; an
                        // unconfirmed kill is logged, not counted.
                        if (proc.WaitForExit((int)ExitWait.TotalMilliseconds))
                        {
                            reaped++;
                            // Saying WHICH export was closed is the same standing rule
                            // as closing it: nothing Pia did stays hidden.
                            if (!ExcelOrphan.IsOrphan(verdict.Process.MainWindowTitle))
                                ourExports.Add($"'{verdict.Process.MainWindowTitle}'");
                        }
                        else
                        {
                            log($"excel: reap could not confirm PID {proc.Id} exited within {ExitWait.TotalSeconds:0}s");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Race or access denial on one process — the rest still matter.
                        log($"excel: reap skipped a PID ({ex.GetType().Name} {ex.Message})");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log($"excel: reap unavailable ({ex.GetType().Name} {ex.Message})");
            return 0;
        }
        if (reaped > 0 || people.Count > 0)
        {
            var tail = ourExports.Count > 0 ? $"; closed {ourExports.Count} showing only this run's own export — {string.Join(", ", ourExports)}" : "";
            var left = people.Count > 0
                ? $"; left {people.Count} belonging to a person — {string.Join(", ", people)} — MARG will ask about {(people.Count == 1 ? "it" : "them")}"
                : "";
            // ourExports is a subset of reaped, so subtracting gives the orphan count: 3 reaped
            // with 1 named export logs "reaped 2".
            log($"excel: reaped {reaped - ourExports.Count} orphaned EXCEL.EXE ({why}){tail}{left}");
        }
        return reaped;
    }

    /// <summary>
    /// EXCEL.EXE processes with a real workbook window — how many are visible
    /// to a person right now. Takes the same reading the reaper judges by, so
    /// the two can never disagree about what a person can see. See
    /// <see cref="ExcelOrphan.PeopleCount"/>.
    /// </summary>
    public static int WindowedCount()
    {
        try
        {
            var count = 0;
            foreach (var proc in Process.GetProcessesByName(ProcessName))
            {
                using (proc)
                {
                    try
                    {
                        proc.Refresh();
                        // Null workbook set: a person's window is counted the same way Reap would
                        // spare it.
                        count += ExcelOrphan.PeopleCount(new[] { Describe(proc) }, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return count;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// EXCEL.EXE processes that exist at all — whatever their windows show.
    /// See <see cref="WindowedCount"/> for the visible-only reading.
    /// </summary>
    public static int RunningCount()
    {
        try
        {
            var all = Process.GetProcessesByName(ProcessName);
            // Only the count is needed, so every Process handle is released at once.
            foreach (var proc in all) proc.Dispose();
            return all.Length;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// All visible XLMAIN windows owned by a process. COM reports only the
    /// <i>active</i> workbook, so the rest of the title set is what tells the
    /// reaper the window is still on screen.
    /// </summary>
    private static IReadOnlyList<string> WorkbookWindowsOf(int pid)
    {
        var titles = new List<string>();
        try
        {
            Win32.EnumWindows((hwnd, _) =>
            {
                Win32.GetWindowThreadProcessId(hwnd, out var owner);
                // Returning true keeps enumeration going; only visible XLMAIN windows of this PID
                // are collected.
                if ((int)owner != pid || !Win32.IsWindowVisible(hwnd) ||
                    Win32.ClassNameOf(hwnd) != "XLMAIN")
                    return true;
                var title = Win32.WindowTitleOf(hwnd);
                if (title.Length > 0) titles.Add(title);
                return true;
            }, nint.Zero);
        }
        catch (Exception)
        {
            // Losing the title set leaves MainWindowHandle as the only reading.
        }
        return titles;
    }

    private static bool HandleOf(Process proc)
    {
        try { return proc.MainWindowHandle != nint.Zero; }
        catch (Exception) { return false; }
    }

    private static string TitleOf(Process proc)
    {
        try { return proc.MainWindowTitle ?? ""; }
        catch (Exception) { return ""; }
    }
}
