using System.Threading;
using System.Threading.Tasks;
using PmsCollector.Core.Marg;

namespace PmsCollector.Flow;

/// <summary>What the flow asks of the person at the machine.</summary>
public interface IFlowInteraction
{
    /// <summary>
    /// Returns Stop when the person declines to continue.
    /// </summary>
    Task<PromptAnswer> WaitForLoginConfirmedAsync(CancellationToken ct);

    /// <summary>
    /// Asks the person to pick a company; the argument is the company the flow found empty.
    /// </summary>
    Task PromptForCompanyAsync(MargCompany empty, CancellationToken ct);

    Task<PromptAnswer> PromptForHomeScreenAsync(CancellationToken ct);

    Task<PromptAnswer> PromptForResendAsync(string sentence, CancellationToken ct);

    /// <summary>
    /// Asks for the program's executable path when it cannot be found.
    /// </summary>
    Task<string> RequestMargExePathAsync(CancellationToken ct);
}

/// <summary>The answer to a prompt.</summary>
public enum PromptAnswer
{
    /// <summary>
    /// The numeric values are explicit, so reordering the members does not change them.
    /// </summary>
    Continue = 0,
    Stop = 1,
}
