using PmsCollector.Core.Marg;
using PmsCollector.Interop;

namespace PmsCollector.Flow;

/// <summary>
/// Watching Marg for the title to settle on a company - see MargTitle.
///
/// The company comes from the title, so samples from separate companies stay separate.
/// </summary>
internal static class CompanyWatch
{
    // How often the title is read while waiting.
    private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Null when the title names no company, which is what makes the waits below keep polling.
    /// </summary>
    public static MargCompany? Current() => MargTitle.Parse(MargWindow.CurrentTitle());

    /// <summary>The first company Marg reports, whatever it is.</summary>
    public static async Task<MargCompany?> WaitForAnyCompanyAsync(CancellationToken ct)
    {
        while (true)
        {
            if (Current() is { } company) return company;
            // Cancellation surfaces as an exception from the delay; this method never returns null
            // itself.
            await Task.Delay(Cadence, ct);
        }
    }

    /// <summary>The first company other than <paramref name="than"/>.</summary>
    public static async Task<MargCompany?> WaitForOtherCompanyAsync(
        MargCompany? than, CancellationToken ct)
    {
        while (true)
        {
            // SameAs decides what counts as the same company, including when than is null.
            if (Current() is { } company && !company.SameAs(than)) return company;
            await Task.Delay(Cadence, ct);
        }
    }
}
