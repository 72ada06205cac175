using System.Runtime.InteropServices;

namespace PmsCollector.Interop;

/// <summary>
/// Confirms Excel is genuinely usable, not merely installed.
/// <para>
/// An Excel that hangs or refuses its automation calls makes an export write no file, so the
/// right answer to a failed probe is to <em>say</em> the run is blocked, promptly and with the
/// actual cause, rather than to hang.
/// </para>
/// </summary>
public static class OfficeProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Actually opens a real workbook and throws it away.
    /// <para>
    /// <see cref="DetectExcel"/> only proves Excel can be <em>created</em>; opening the
    /// workbook itself can still be refused (for example by Excel's File Block settings).
    /// This is the check that actually exercises that call.
    /// </para>
    /// </summary>
    public static bool TryOpenWorkbook(string path, out string detail)
    {
        // throwOnError: false yields null for an unregistered ProgID instead of throwing, which is
        // reported as no Office.
        var progIdType = Type.GetTypeFromProgID("Excel.Application", throwOnError: false);
        if (progIdType is null)
        {
            detail = "Excel.Application ProgID is not registered (no Microsoft Office)";
            return false;
        }

        var result = false;
        var localDetail = "probe did not run";

        // Excel automation runs on its own STA thread, so that a hang inside a COM call can be
        // abandoned after a timeout without blocking the caller.
        var thread = new Thread(() =>
        {
            object? app = null,
                workbooks = null,
                workbook = null;
            try
            {
                app = Activator.CreateInstance(progIdType);
                if (app is null)
                {
                    localDetail = "Excel.Application registered but CreateInstance returned null";
                    return;
                }
                // DisplayAlerts is turned off so Excel does not open a modal prompt that no one is
                // there to answer.
                _ = progIdType.InvokeMember(
                    "DisplayAlerts",
                    System.Reflection.BindingFlags.SetProperty,
                    null, app, [false]);
                workbooks = progIdType.InvokeMember(
                    "Workbooks",
                    System.Reflection.BindingFlags.GetProperty,
                    null, app, null);
                workbook = workbooks?.GetType().InvokeMember(
                    "Open",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, workbooks, [path, 0, true]);
                if (workbook is null)
                {
                    localDetail = "Workbooks.Open returned nothing — Excel's File Block refused the template";
                    return;
                }
                _ = workbook.GetType().InvokeMember(
                    "Close",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, workbook, [false]);
                localDetail = "template opened and closed cleanly";
                result = true;
            }
            catch (Exception ex)
            {
                // Failures inside Excel arrive wrapped in TargetInvocationException through
                // InvokeMember; the inner exception carries the real cause.
                var inner = ex is System.Reflection.TargetInvocationException tie
                    ? tie.InnerException ?? ex
                    : ex;
                localDetail = $"Workbooks.Open failed: {inner.GetType().Name} {inner.Message.Trim()}";
            }
            finally
            {
                try
                {
                    if (app is not null)
                    {
                        // Quit runs even after a failure, so no Excel process is left hidden
                        // behind; a Quit that throws is ignored.
                        _ = progIdType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, app, null);
                    }
                }
                catch (Exception) { /* already dead */ }
                // COM objects are released child-first, so the workbook goes before the collection
                // and the collection before the application.
                foreach (var com in new[] { workbook, workbooks, app })
                {
                    if (com is not null && Marshal.IsComObject(com))
                    {
                        _ = Marshal.FinalReleaseComObject(com);
                    }
                }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // As a background thread, a hung probe does not keep the collector's process alive at
        // exit.
        thread.IsBackground = true;
        thread.Start();

        // A File-Block refusal comes back as an exception, so this is a real answer — but a
        // prompt can instead sit there forever, and a hung probe would stall the run.
        // Bound it the same way.
        if (!thread.Join(OpenTimeout))
        {
            // After a timeout the thread keeps running and may still set result later; this return
            // value is final and ignores it.
            detail = $"Workbooks.Open probe hung past {OpenTimeout.TotalSeconds:0}s — treating the template as blocked";
            return false;
        }

        detail = localDetail;
        return result;
    }

    /// <summary>
    /// The open probe gets longer than DetectExcel's 15 s, since it both starts Excel and loads a
    /// file.
    /// </summary>
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Creates <c>Excel.Application</c>, confirms it answers, then quits it.
    /// <para>
    /// Returns promptly when Excel is healthy, so the time budget only matters on the broken path.
    /// </para>
    /// </summary>
    public static bool DetectExcel(out string detail)
    {
        var progIdType = Type.GetTypeFromProgID("Excel.Application", throwOnError: false);
        if (progIdType is null)
        {
            detail = "Excel.Application ProgID is not registered (no Microsoft Office)";
            return false;
        }

        var result = false;
        var localDetail = "probe did not run";

        var thread = new Thread(() =>
        {
            object? app = null;
            try
            {
                app = Activator.CreateInstance(progIdType);
                if (app is null)
                {
                    localDetail = "Excel.Application registered but CreateInstance returned null";
                    return;
                }
                // Quit is the only call made, so a true result proves only that Excel started and
                // answered one automation call.
                _ = progIdType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, app, null);
                localDetail = "Excel.Application created and quit cleanly";
                result = true;
            }
            catch (Exception ex)
            {
                // Unlike the open probe, the wrapping exception is reported as-is, without taking
                // its inner exception.
                localDetail = $"Excel.Application registered but failed to start: {ex.GetType().Name} {ex.Message}";
            }
            finally
            {
                if (app is not null && Marshal.IsComObject(app))
                {
                    _ = Marshal.FinalReleaseComObject(app);
                }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // Join rather than poll: on the hang case the only thing to do is stop waiting.
        if (!thread.Join(Timeout))
        {
            detail = $"Excel.Application probe hung past {Timeout.TotalSeconds:0}s — treating Office as unusable";
            return false;
        }

        detail = localDetail;
        return result;
    }
}
