using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace PmsCollector.Editions;

/// <summary>
/// The development build's <see cref="IDiagnosticSink"/>: everything, always.
/// </summary>
public sealed class FullTraceSink : IDiagnosticSink
{
    private readonly List<string> _log = [];

    public FullTraceSink(string directory, bool wantsStepTraces)
    {
        // FlowFactory passes true on the dev build, whose sink records everything, always.
        WantsStepTraces = wantsStepTraces;
        Directory = directory;
    }

    public bool WantsStepTraces { get; }
    public string Directory { get; }

    public void Log(string line) => _log.Add(Stamp(line));

    public void Capture(string fileName, Bitmap bitmap)
    {
        // Saved directly, so the caller may dispose the bitmap after the call returns.
        System.IO.Directory.CreateDirectory(Directory);
        bitmap.Save(Path.Combine(Directory, fileName), System.Drawing.Imaging.ImageFormat.Png);
    }

    // A dev run already has every capture on disk from the moment it was taken, so "something went wrong" needs nothing more done.
    public void MarkFailure() { }

    public void Finish()
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The log is written whether or not the run failed.
        File.WriteAllLines(Path.Combine(Directory, "collector.log"), _log);
    }

    /// <summary>The one timestamp format, shared with <see cref="RingBufferSink"/> so a kept bundle reads the same either way.</summary>
    internal static string Stamp(string line) => $"{DateTime.Now:HH:mm:ss.fff} {line}";
}
