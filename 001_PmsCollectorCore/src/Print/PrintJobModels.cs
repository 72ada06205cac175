/*
 * Immutable records carry print-job data: a job row with its lease, attempts, checkpoint and
 * error, plus an agent's claim request and the claimed job joined with its printer, payload URL
 * and lease expiry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Print;

public sealed record FabricErrorInfo(string Code, string Message);

/// <summary>
/// Tracks chunks flushed against the total, with a nullable protocol job id.
/// </summary>
public sealed record JobCheckpoint(
    int ChunksFlushed,
    int TotalChunks,
    int? ProtocolJobId);

public sealed record FabricJobRow(
    string Id,
    string PrinterId,
    string Ring,
    string DocType,
    string DocRef,
    string PayloadKind,
    string PayloadR2Key,
    PageSpec PageSpec,
    string State,
    string? ClaimedBy,
    string? ClaimKind,
    long? LeaseExpiresAt,
    int Attempts,
    JobCheckpoint Checkpoint,
    FabricErrorInfo? Error,
    long CreatedAt,
    long ExpiresAt,
    long UpdatedAt,
    long? TerminalAt);

/// <summary>
/// Max is nullable, so a claim may give no limit.
/// </summary>
public sealed record AgentClaimRequest(string[] PrinterIds, int? Max);

public sealed record ClaimedFabricJob(
    FabricJobRow Job,
    PrinterRecord Printer,
    string PayloadUrl,
    long LeaseExpiresAt);
