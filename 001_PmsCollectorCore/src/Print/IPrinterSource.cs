namespace PmsCollector.Core.Print;

/// <summary>
/// The thin window onto the local machine's installed printers and its print queue, distilled to
/// exactly what the agent reports to the server. The desktop, not the local agent, holds the
/// read of the printer queue. This interface is
/// deliberately narrow, exposing neither Spooler nor PrintQueue nor any other desktop-only type,
/// so the agent project builds against a reference-assembly stub without ever carrying the
/// desktop's PresentationCore/WindowsBase transitive implementation assemblies.
/// </summary>
public interface IPrinterSource
{
    /// <summary>
    /// Every printer the collector could reach on this machine, distilled to exactly what the
    /// agent reports, normalised -- a display name
    /// stripped of every <c>\</c>, <c>/</c>, <c>@</c>, or <c>$</c> but not trimmed, a
    /// <c>CanPrint</c> older builds sent unconditionally at <see langword="true"/>. Throws only on
    /// a failure of the enumeration itself, which a caller deciding whether to offer a report
    /// should treat as benefit of the doubt rather than as the printer being absent.
    /// </summary>
    AgentReportedPrinter[] Enumerate();
}
