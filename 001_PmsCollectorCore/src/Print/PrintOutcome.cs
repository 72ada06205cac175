namespace PmsCollector.Core.Print;

/// <summary>
/// How one job ended at the device. <see cref="State"/> is the state the job is transitioned to;
/// a failure carries the error code and message the service records.
/// </summary>
public sealed record PrintOutcome(string State, string? Code, string? Message)
{
    /// <summary>The printer took every byte.</summary>
    public static PrintOutcome Sent { get; } = new("sent", null, null);

    /// <summary>Nothing reached the printer; the job can be tried again.</summary>
    public static PrintOutcome Failed(string code, string message) => new("failed", code, message);

    /// <summary>Some bytes went out before it broke: a retry could print twice, so staff decide.</summary>
    public static PrintOutcome Uncertain(string message) => new("uncertain", "uncertain", message);
}
