using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace PmsCollector.Editions;

/// <summary>
/// The field build's <see cref="IDiagnosticSink"/>: keep a bounded amount of this run's own history <i>quietly</i>, and write it
/// out only when something went wrong.
/// </summary>
/// <remarks>
/// Bounded twice over: a count <i>and</i> a byte ceiling. A successful run writes nothing; the cost is only held memory.
/// </remarks>
public sealed class RingBufferSink : IDiagnosticSink
{
    /// <summary>The most captures held at once.</summary>
    private const int MaxHeldCaptures = 40;

    /// <summary>A memory ceiling on the held captures' bytes.</summary>
    private const long MaxHeldBytes = 96L * 1024 * 1024;

    /// <summary>
    /// The log is kept whole in memory for the run; only captures are bounded.
    /// </summary>
    private readonly List<string> _log = [];
    private readonly Queue<(string File, byte[] Png)> _held = new();
    private long _heldBytes;
    private bool _failed;

    /// <summary>
    /// Nothing is written to this directory unless a failure is marked.
    /// </summary>
    public RingBufferSink(string directory) => Directory = directory;

    /// <summary>
    /// Always true: the field build captures every step but holds them rather than writing them.
    /// </summary>
    public bool WantsStepTraces => true;
    public string Directory { get; }

    public void Log(string line) => _log.Add(FullTraceSink.Stamp(line));

    public void Capture(string fileName, Bitmap bitmap)
    {
        // Once a failure has been marked, the run's remainder is written straight to disk.
        if (_failed)
        {
            // Written straight to disk after a failure, bypassing both bounds.
            System.IO.Directory.CreateDirectory(Directory);
            bitmap.Save(Path.Combine(Directory, fileName), System.Drawing.Imaging.ImageFormat.Png);
            return;
        }

        // The PNG bytes, not the Bitmap, are held, evicting the oldest past either bound.
        using var stream = new MemoryStream();
        // Encoded to PNG now, so the caller may dispose the bitmap once Capture returns.
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        var png = stream.ToArray();
        _held.Enqueue((fileName, png));
        _heldBytes += png.Length;
        // A single capture over 96 MiB is evicted at once, leaving nothing held; the newest are
        // kept, e.g. the 41st capture evicts the first.
        while (_held.Count > MaxHeldCaptures || _heldBytes > MaxHeldBytes)
        {
            _heldBytes -= _held.Dequeue().Png.Length;
        }
    }

    public void MarkFailure()
    {
        // A second mark must not rewrite files that later captures have already written.
        if (_failed) return;
        _failed = true;

        // Everything held so far is written out in one go.
        System.IO.Directory.CreateDirectory(Directory);
        foreach (var (file, png) in _held)
        {
            // A file name reused by two held captures leaves only the later one, since the queue
            // is written oldest first.
            File.WriteAllBytes(Path.Combine(Directory, file), png);
        }
        _held.Clear();
        _heldBytes = 0;
    }

    public void Finish()
    {
        // On success even the log is discarded.
        if (!_failed) return;             // nothing wrong, nothing written
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllLines(Path.Combine(Directory, "collector.log"), _log);
    }
}
