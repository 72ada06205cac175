using System.Text.RegularExpressions;

namespace PmsCollector.Core.Marg;

/// <summary>
/// Reads MARG's main window title. The form read is parts joined by " - ":
/// <c>MARG ERP 9+ Build &lt;build&gt; - &lt;install folder&gt; - [&lt;code&gt;] &lt;company name&gt; - FY &lt;yyyy-yyyy&gt; - User: &lt;user&gt;</c>,
/// for example <c>MARG ERP 9+ Build 9.5.1234 - C:\MARGERP - [0012] Shree Medicos - FY 2024-2025 - User: ADMIN</c>.
/// Before a company is opened the title stops after the install folder; the "User:" part is
/// absent when MARG runs without logins.
/// </summary>
public static class MargTitle
{
    // The company part runs to the end of the title; a name may itself contain " - ", so it ends
    // only where the FY part begins.
    private static readonly Regex Company = new(
        @"(?:^|\s-\s)\[(?<code>[^\]]*)\]\s*(?<name>.*?)\s+-\s+FY\s+(?<fy>\d{4}\s*-\s*\d{2,4})(?:\s+-\s+User:\s*(?<user>.*?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Build = new(@"\bBuild\s+(?<build>\d+(?:\.\d+)*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A drive or network path standing as a part of its own.
    private static readonly Regex Install = new(@"(?:^|\s-\s)(?<dir>(?:[A-Za-z]:\\|\\\\)\S.*?)(?=\s-\s|\s*$)",
        RegexOptions.CultureInvariant);

    /// <summary>The company the title names, or null when it names none (a login screen, or no title).</summary>
    public static MargCompany? Parse(string title)
    {
        var m = Company.Match(title);
        if (!m.Success) return null;
        var code = m.Groups["code"].Value.Trim();
        var name = m.Groups["name"].Value.Trim();
        if (code.Length == 0 || name.Length == 0) return null;
        var fy = Regex.Replace(m.Groups["fy"].Value, @"\s", "");
        var user = m.Groups["user"].Value.Trim();
        return new MargCompany(code, name, fy, user.Length > 0 ? user : null);
    }

    /// <summary>The build number after "Build", or null when the title shows none.</summary>
    public static string? BuildOf(string title)
    {
        var m = Build.Match(title);
        return m.Success ? m.Groups["build"].Value : null;
    }

    /// <summary>The folder MARG runs from, as the title shows it, or null when it shows none.</summary>
    public static string? InstallOf(string title)
    {
        var m = Install.Match(title);
        return m.Success ? m.Groups["dir"].Value.TrimEnd() : null;
    }
}
