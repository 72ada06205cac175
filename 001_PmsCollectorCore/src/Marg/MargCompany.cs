namespace PmsCollector.Core.Marg;

/// <summary>
/// The company MARG has open, as its title bar names it: code, name, financial year and the user
/// logged in. Read by <see cref="MargTitle.Parse"/>.
/// </summary>
public sealed record MargCompany(string Code, string Name, string FinancialYear, string? User)
{
    /// <summary>How the company is named to a person: "Shree Medicos (2024-2025)".</summary>
    public string Display => $"{Name} ({FinancialYear})";

    /// <summary>
    /// Whether both name the same books: the same company code and financial year. The user is
    /// left out, since another login to the same company sees the same stock; the name too, since
    /// the code is what MARG keys a company by.
    /// </summary>
    public bool SameAs(MargCompany? other) =>
        other is not null
        && string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase)
        && string.Equals(FinancialYear, other.FinancialYear, StringComparison.OrdinalIgnoreCase);
}
