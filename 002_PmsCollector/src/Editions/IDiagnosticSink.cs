using System.Drawing;

namespace PmsCollector.Editions;

/// <summary>
/// What the collector does about its <i>step traces</i> (screen captures and log lines per step): write all of them out for
/// a human to review afterwards, or write <i>nothing unless things went wrong</i>.
/// </summary>
/// <remarks>
/// Two implementations, <see cref="FullTraceSink"/> and <see cref="RingBufferSink"/>, chosen in one place
/// (<see cref="FlowFactory"/>) together with the reporter.
/// </remarks>
public interface IDiagnosticSink
{
    /// <summary>
    /// Whether the flow should capture frames for every step.
    /// </summary>
    bool WantsStepTraces { get; }

    /// <summary>Append a line to the running record. Buffered: <see cref="Finish"/> writes it out.</summary>
    void Log(string line);

    /// <summary>
    /// A screen capture. <paramref name="fileName"/> is what the capture is called <i>if</i> it is kept.
    /// </summary>
    void Capture(string fileName, Bitmap bitmap);

    /// <summary>
    /// The run failed. On <see cref="FullTraceSink"/> this adds nothing; on <see cref="RingBufferSink"/> it is the moment
    /// everything held so far is written.
    /// </summary>
    void MarkFailure();

    /// <summary>Flush whatever should be on disk when this run ends.</summary>
    void Finish();

    /// <summary>Where this run's evidence would be written.</summary>
    string Directory { get; }
}
