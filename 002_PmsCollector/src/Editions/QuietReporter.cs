using System;
using PmsCollector.Flow;

namespace PmsCollector.Editions;

/// <summary>
/// The field edition's <see cref="IReporter"/>: phases reach the window's trail, details only the diagnostics log.
/// </summary>
/// <remarks>
/// <see cref="Detail"/> still reaches the sink, so the breadcrumb is filled exactly as in dev; only what the window shows changes.
/// </remarks>
public sealed class QuietReporter(IProgress<FlowUpdate> progress, Action<string> record) : IReporter
{
    /// <summary>
    /// Phases are logged and shown exactly as in the verbose reporter.
    /// </summary>
    public void Phase(string phase, string message)
    {
        record($"[{phase}] {message}");
        progress.Report(new FlowUpdate(phase, message));
    }

    // Goes to the sink — and so, on the field build only on a failure, into the bundle.
    public void Detail(string line) => record(line);
}
