namespace PmsCollector.Core.Office;

/// <summary>
/// What <see cref="ExcelFileBlockLease.Lift"/> did: the outcome, a sentence for the log, the rung
/// that made Excel open (0 unless <see cref="LiftOutcome.Lifted"/>), and the journal the lease holds
/// (only when lifted; every other outcome leaves nothing to put back).
/// </summary>
public sealed record LiftResult(LiftOutcome Outcome, string Detail, int Rung, LeaseJournal? Journal);
