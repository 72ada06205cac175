using PmsCollector.Core.Marg;
using Xunit;

namespace PmsCollector.Tests;

public class MargTitleTests
{
    /// <summary>
    /// An open company's title: build, install folder, [code] name, financial year, and user.
    /// </summary>
    private const string Open =
        @"MARG ERP 9+ Build 9.5.1234 - C:\MARGERP - [0012] Shree Medicos - FY 2024-2025 - User: ADMIN";

    [Fact]
    public void Parse_ReadsTheCompanyFromTheTitle()
    {
        Assert.Equal(new MargCompany("0012", "Shree Medicos", "2024-2025", "ADMIN"), MargTitle.Parse(Open));
    }

    [Fact]
    public void Parse_KeepsADashInTheName_AndReadsNoUserAsNull()
    {
        // The name keeps its own " - ". A title with no "User:" part reads as a null user.
        var company = MargTitle.Parse(@"MARG ERP 9+ Build 9.5 - D:\Marg - [A7] Gupta - Sons Pharma - FY 2023-24");

        Assert.Equal(new MargCompany("A7", "Gupta - Sons Pharma", "2023-24", null), company);
    }

    [Fact]
    public void Parse_AnswersNull_WhenTheTitleNamesNoCompany()
    {
        Assert.Null(MargTitle.Parse(@"MARG ERP 9+ Build 9.5.1234 - C:\MARGERP"));
        Assert.Null(MargTitle.Parse(""));
        // Empty brackets mean no company code, which reads as no company at all.
        Assert.Null(MargTitle.Parse(@"MARG ERP 9+ Build 9.5.1234 - C:\MARGERP - [] Shree Medicos - FY 2024-2025"));
    }

    [Fact]
    public void BuildAndInstall_AreReadBeforeACompanyIsOpen()
    {
        // The login title shows only the build and the install folder.
        const string login = @"MARG ERP 9+ Build 9.5.1234 - C:\Program Files\MARGERP";

        Assert.Equal("9.5.1234", MargTitle.BuildOf(login));
        Assert.Equal(@"C:\Program Files\MARGERP", MargTitle.InstallOf(login));
        Assert.Equal(@"C:\MARGERP", MargTitle.InstallOf(Open));
    }

    [Fact]
    public void BuildAndInstall_AreNull_WhenTheTitleShowsNone()
    {
        Assert.Null(MargTitle.BuildOf("MARG ERP 9+"));
        Assert.Null(MargTitle.InstallOf("MARG ERP 9+"));
    }

    [Fact]
    public void SameAs_IgnoresTheUser_ButNotTheFinancialYear()
    {
        var company = MargTitle.Parse(Open)!;

        // Changing the user, or only the case of the name, still counts as the same company.
        Assert.True(company.SameAs(company with { User = "CLERK", Name = "SHREE MEDICOS" }));
        Assert.False(company.SameAs(company with { FinancialYear = "2025-2026" }));
        Assert.False(company.SameAs(null));
    }
}
