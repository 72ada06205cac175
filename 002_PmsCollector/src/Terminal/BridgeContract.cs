/*
 * Declares the message and result shapes exchanged over the terminal bridge; error replies and
 * events carry fixed kind and status strings, and command failures travel as an exception holding
 * a code beside its message.
 */
using System;

namespace PmsCollector.Terminal;

internal sealed record BridgeReplyErrorWire(string Id, BridgeErrorWire Error)
{
    /// <summary>
    /// Kind and Status are get-only with initializers, so every instance reports "reply" and
    /// "error" whatever the constructor receives.
    /// </summary>
    public string Kind { get; } = "reply";
    public string Status { get; } = "error";
}

internal sealed record BridgeEventWire(string Event, object? Payload)
{
    public string Kind { get; } = "event";
}

internal sealed class BridgeCommandException : Exception
{
    public BridgeCommandException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Code holds the caller-supplied identifier separately from the exception's Message.
    /// </summary>
    public string Code { get; }
}

internal sealed record BridgeHelloResult(
    string HostVersion,
    int ContractVersion,
    string[] Capabilities,
    string MachineId);

internal sealed record MachineIdentityResult(string MachineId, bool Enrolled, string Label);

internal sealed record LocalPrinterInfo(string WinName, string Driver, string Port, string DefaultPaper, bool IsDmp, string RegistryPrinterId);

internal sealed record ListLocalPrintersResult(LocalPrinterInfo[] Printers);

internal sealed record UpdaterStatusResult(string CurrentVersion, string State, string PendingVersion);

internal sealed record QrLoginStartResult(string ChallengeId, string QrPayload, long ExpiresAt);
