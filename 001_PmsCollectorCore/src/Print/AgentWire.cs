/*
 * Request and response bodies that PrintAgentClient sends as web-default JSON: a claim returns
 * jobs, a transition sends a target state and gets back the job row, and a heartbeat reports local
 * printers and receives printer records.
 */
namespace PmsCollector.Core.Print;

public sealed record AgentClaimResponse(ClaimedFabricJob[] Jobs);

public sealed record FabricTransitionRequest(
    string To,
    FabricErrorInfo? Error = null,
    string? Evidence = null,
    JobCheckpoint? Checkpoint = null);

public sealed record FabricTransitionResponse(FabricJobRow Job);

public sealed record AgentReportedPrinter(
    string WinName,
    string DriverName,
    string PortName,
    bool IsDefault,
    string SuggestedMode,
    string DefaultPaper);

public sealed record AgentHeartbeatRequest(string Version, AgentReportedPrinter[] Printers);

public sealed record AgentHeartbeatResponse(bool Ok, PrinterRecord[] Printers);
