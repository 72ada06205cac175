/*
 * Parses version strings into comparable semantic versions and decides whether a release manifest
 * should be downloaded. Plan refuses the manifest unless its version is a safe path segment and
 * parses as a SemVer. It then ranks that version against the installed one and returns one of the
 * three nested decision records. Download paths are built from the manifest's raw version text,
 * not the normalized SemVer, so a leading 'v' stays in the path.
 */
namespace PmsCollector.Core.Install;

public sealed record SemVer(int Major, int Minor, int Patch, IReadOnlyList<string> Prerelease) : IComparable<SemVer>
{
    public bool IsPrerelease
    {
        get
        {
            return this.Prerelease.Count > 0;
        }
    }
    /// <summary>
    /// A leading 'v' is dropped, build metadata after '+' is discarded, and the prerelease starts
    /// at the first '-'. Missing core parts become zero, so "v1.2-rc.1+abc" yields 1.2.0 with
    /// identifiers ["rc", "1"].
    /// </summary>
    public static bool TryParse(string? text, out SemVer? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string value = text.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value.Substring(1);
        }
        int plus = value.IndexOf('+');
        if (plus >= 0)
        {
            value = value.Substring(0, plus);
        }
        int dash = value.IndexOf('-');
        string core = dash >= 0 ? value.Substring(0, dash) : value;
        // Only the first dash splits, so later dashes stay inside the prerelease, where
        // identifiers may contain '-'.
        string prerelease = dash >= 0 ? value.Substring(dash + 1) : "";
        if (dash >= 0 && prerelease.Length == 0)
        {
            return false;
        }
        string[] parts = core.Split('.', StringSplitOptions.None);
        if (parts.Length < 1 || parts.Length > 3)
        {
            return false;
        }
        int[] numbers = new int[3];
        for (int index = 0; index < parts.Length; ++index)
        {
            string part = parts[index];
            // The digit check runs before int.TryParse so that signs and whitespace, which
            // TryParse would accept, are rejected. Values too large for int still fail in
            // TryParse.
            if (part.Length == 0 || !part.All(char.IsAsciiDigit))
            {
                return false;
            }
            if (!int.TryParse(part, out numbers[index]))
            {
                return false;
            }
        }
        // Empty identifiers, as in "1.0.0-rc..1", fail the check below.
        string[] identifiers = prerelease.Length == 0 ? Array.Empty<string>() : prerelease.Split('.', StringSplitOptions.None);
        if (identifiers.Any(id => id.Length == 0 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')))
        {
            return false;
        }
        version = new SemVer(numbers[0], numbers[1], numbers[2], identifiers);
        return true;
    }
    /// <summary>
    /// A null other ranks below this. Core numbers are compared first, and a release outranks any
    /// prerelease of the same core. Identifiers are then compared pairwise: numeric by value,
    /// numeric below alphanumeric, and text ordinally. If one list is a prefix of the other, the
    /// longer list wins. So 1.0.0-alpha &lt; 1.0.0-alpha.1 &lt; 1.0.0-beta &lt; 1.0.0.
    /// </summary>
    public int CompareTo(SemVer? other)
    {
        if (other is null)
        {
            return 1;
        }
        int result = this.Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }
        result = this.Minor.CompareTo(other.Minor);
        if (result != 0)
        {
            return result;
        }
        result = this.Patch.CompareTo(other.Patch);
        if (result != 0)
        {
            return result;
        }
        if (!this.IsPrerelease && !other.IsPrerelease)
        {
            return 0;
        }
        if (!this.IsPrerelease)
        {
            return 1;
        }
        if (!other.IsPrerelease)
        {
            return -1;
        }
        int shared = Math.Min(this.Prerelease.Count, other.Prerelease.Count);
        for (int index = 0; index < shared; ++index)
        {
            string mine = this.Prerelease[index];
            string theirs = other.Prerelease[index];
            bool mineNumeric = mine.All(char.IsAsciiDigit);
            bool theirsNumeric = theirs.All(char.IsAsciiDigit);
            if (mineNumeric && theirsNumeric)
            {
                result = long.Parse(mine).CompareTo(long.Parse(theirs));
            }
            else if (mineNumeric != theirsNumeric)
            {
                result = mineNumeric ? -1 : 1;
            }
            else
            {
                result = string.CompareOrdinal(mine, theirs);
            }
            if (result != 0)
            {
                return result;
            }
        }
        return this.Prerelease.Count.CompareTo(other.Prerelease.Count);
    }
    public static int Compare(SemVer a, SemVer b)
    {
        return a.CompareTo(b);
    }
    public override string ToString()
    {
        if (!this.IsPrerelease)
        {
            return $"{this.Major}.{this.Minor}.{this.Patch}";
        }
        return $"{this.Major}.{this.Minor}.{this.Patch}-{string.Join('.', this.Prerelease)}";
    }
    /// <summary>
    /// Equality goes through CompareTo, so prerelease lists match by content, not by list
    /// reference. GetHashCode joins the identifiers so that it agrees with this.
    /// </summary>
    public bool Equals(SemVer? other)
    {
        return other is not null && this.CompareTo(other) == 0;
    }
    public override int GetHashCode()
    {
        return HashCode.Combine(this.Major, this.Minor, this.Patch, string.Join('.', this.Prerelease));
    }
}
public abstract record UpdateDecision
{
    public sealed record UpToDate(string Installed, string Latest) : UpdateDecision;
    public sealed record Download(string Version, string GzipPath, string ExePath, string Sha256, long Bytes) : UpdateDecision;
    public sealed record Refused(string Reason) : UpdateDecision;
}
public static class UpdatePlanner
{
    public const string ExeName = "Pia.exe";
    public static string GzipPathFor(string version)
    {
        return $"/releases/{version}/{ExeName}.gz";
    }
    public static string ExePathFor(string version)
    {
        return $"/releases/{version}/{ExeName}";
    }
    /// <summary>
    /// Both refusals happen before the installed version is looked at.
    /// </summary>
    public static UpdateDecision Plan(string installedVersion, ReleaseManifest latest)
    {
        if (!ReleaseManifest.IsSafeVersionSegment(latest.Version))
        {
            return new UpdateDecision.Refused("manifest version '" + latest.Version + "' is not a safe path segment");
        }
        SemVer? latestVersion;
        if (!SemVer.TryParse(latest.Version, out latestVersion))
        {
            return new UpdateDecision.Refused("manifest version '" + latest.Version + "' cannot be ranked");
        }
        SemVer? installed;
        // If the installed version does not parse, this falls through to Download. An installed
        // version equal to or newer than the manifest's yields UpToDate.
        if (SemVer.TryParse(installedVersion, out installed) && SemVer.Compare(latestVersion!, installed!) <= 0)
        {
            // Both versions are reported in normalized form, so an installed "v1.2" appears as
            // "1.2.0".
            return new UpdateDecision.UpToDate(installed!.ToString(), latestVersion!.ToString());
        }
        return new UpdateDecision.Download(latest.Version, GzipPathFor(latest.Version), ExePathFor(latest.Version), latest.Sha256, latest.Bytes);
    }
}
