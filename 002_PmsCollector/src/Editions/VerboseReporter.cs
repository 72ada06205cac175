using System;
using PmsCollector.Flow;

namespace PmsCollector.Editions;

/// <summary>
/// The development edition's <see cref="IReporter"/>: every phase and every detail, on the window's trail <i>and</i> in the
/// diagnostics log.
/// </summary>
public sealed class VerboseReporter(IProgress<FlowUpdate> progress, Action<string> record) : IReporter
{
    /// <summary>
    /// Same as QuietReporter.Phase; the two differ only in Detail.
    /// </summary>
    public void Phase(string phase, string message)
    {
        record($"[{phase}] {message}");
        progress.Report(new FlowUpdate(phase, message));
    }

    public void Detail(string line)
    {
        // The record goes first, so the log line is kept even if a progress handler throws.
        record(line);
        progress.Report(new FlowUpdate("detail", line));
    }
}
