namespace PmsCollector.Core.Install
{
    public sealed record SemVer(int Major, int Minor, int Patch, System.Collections.Generic.IReadOnlyList<string> Prerelease) : System.IComparable<SemVer>
    {
        public bool IsPrerelease
        {
            get
            {
                return this.Prerelease.Count > 0;
            }
        }
        public static bool TryParse(string? text, out PmsCollector.Core.Install.SemVer? version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string value = text.Trim();
            // A leading 'v' or 'V' is allowed, so "v1.2.3" parses like "1.2.3".
            if (value.StartsWith('v') || value.StartsWith('V'))
            {
                value = value.Substring(1);
            }
            // Build metadata after '+' is dropped before the '-' search, so "1.0.0+build-5" has no
            // prerelease and never ranks.
            int plus = value.IndexOf('+');
            if (plus >= 0)
            {
                value = value.Substring(0, plus);
            }
            int dash = value.IndexOf('-');
            string core = dash >= 0 ? value.Substring(0, dash) : value;
            string prerelease = dash >= 0 ? value.Substring(dash + 1) : "";
            // A trailing '-' with nothing after it is rejected rather than read as a release.
            if (dash >= 0 && prerelease.Length == 0)
            {
                return false;
            }
            string[] parts = core.Split('.', System.StringSplitOptions.None);
            // One to three numeric parts are accepted; missing minor or patch stay 0, so "2"
            // parses as 2.0.0.
            if (parts.Length < 1 || parts.Length > 3)
            {
                return false;
            }
            int[] numbers = new int[3];
            for (int index = 0; index < parts.Length; ++index)
            {
                string part = parts[index];
                // Only ASCII digits are allowed, which rules out signs and spaces that
                // int.TryParse would accept. Leading zeros are not rejected.
                if (part.Length == 0 || !System.Linq.Enumerable.All<char>(part, char.IsAsciiDigit))
                {
                    return false;
                }
                // Digit runs too large for an int make the parse fail instead of wrapping.
                if (!int.TryParse(part, out numbers[index]))
                {
                    return false;
                }
            }
            string[] identifiers = prerelease.Length == 0 ? System.Array.Empty<string>() : prerelease.Split('.', System.StringSplitOptions.None);
            // Each dot-separated prerelease identifier must be non-empty and use only ASCII
            // letters, digits and '-', so "1.0.0-rc..1" fails.
            if (System.Linq.Enumerable.Any<string>(identifiers, (string id) => id.Length == 0 || !System.Linq.Enumerable.All<char>(id, (char c) => char.IsAsciiLetterOrDigit(c) || c == '-')))
            {
                return false;
            }
            version = new PmsCollector.Core.Install.SemVer(numbers[0], numbers[1], numbers[2], identifiers);
            return true;
        }
        public int CompareTo(PmsCollector.Core.Install.SemVer? other)
        {
            if (other is null)
            {
                // Any version ranks above null.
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
                // Same numbers: a release ranks above any of its prereleases, so 1.2.0 is newer
                // than 1.2.0-rc.1.
                return 1;
            }
            if (!other.IsPrerelease)
            {
                return -1;
            }
            int shared = System.Math.Min(this.Prerelease.Count, other.Prerelease.Count);
            for (int index = 0; index < shared; ++index)
            {
                string mine = this.Prerelease[index];
                string theirs = other.Prerelease[index];
                // An identifier is numeric only when every char is a digit; numeric ones compare
                // by value, so "rc.10" is newer than "rc.9", and a numeric one always ranks below
                // an alphanumeric one.
                bool mineNumeric = System.Linq.Enumerable.All<char>(mine, char.IsAsciiDigit);
                bool theirsNumeric = System.Linq.Enumerable.All<char>(theirs, char.IsAsciiDigit);
                if (mineNumeric && theirsNumeric)
                {
                    // Numeric identifiers are parsed as long and TryParse allows no sign, so only
                    // digit runs of up to 18 chars are sure to parse here.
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
            // When all shared identifiers match, the longer list ranks higher: 1.0.0-alpha.1 is
            // newer than 1.0.0-alpha.
            return this.Prerelease.Count.CompareTo(other.Prerelease.Count);
        }
        public static int Compare(PmsCollector.Core.Install.SemVer a, PmsCollector.Core.Install.SemVer b)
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
        /// Equality follows ranking, not the list reference, so versions parsed from different text
        /// can still compare equal.
        /// </summary>
        public bool Equals(PmsCollector.Core.Install.SemVer? other)
        {
            return other is not null && this.CompareTo(other) == 0;
        }
        public override int GetHashCode()
        {
            // The prerelease list is joined so that equal versions with separate list instances
            // hash alike.
            return System.HashCode.Combine(this.Major, this.Minor, this.Patch, string.Join('.', this.Prerelease));
        }
    }
    public abstract record UpdateDecision
    {
        public sealed record UpToDate(string Installed, string Latest) : PmsCollector.Core.Install.UpdateDecision;
        public sealed record Download(string Version, string GzipPath, string ExePath, string Sha256, long Bytes) : PmsCollector.Core.Install.UpdateDecision;
        public sealed record Refused(string Reason) : PmsCollector.Core.Install.UpdateDecision;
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
            return "/releases/" + version + "/Pia.exe";
        }
        public static PmsCollector.Core.Install.UpdateDecision Plan(string installedVersion, PmsCollector.Core.Install.ReleaseManifest latest)
        {
            // The version goes into the release paths, so it is checked as a path segment before
            // it is parsed or used.
            if (!PmsCollector.Core.Install.ReleaseManifest.IsSafeVersionSegment(latest.Version))
            {
                return new PmsCollector.Core.Install.UpdateDecision.Refused("manifest version '" + latest.Version + "' is not a safe path segment");
            }
            PmsCollector.Core.Install.SemVer? latestVersion;
            if (!PmsCollector.Core.Install.SemVer.TryParse(latest.Version, out latestVersion))
            {
                return new PmsCollector.Core.Install.UpdateDecision.Refused("manifest version '" + latest.Version + "' cannot be ranked");
            }
            PmsCollector.Core.Install.SemVer? installed;
            // If the installed version cannot be parsed, this falls through to Download, so an
            // unreadable install is always replaced. A manifest version equal to or older than the
            // installed one never triggers a download.
            if (PmsCollector.Core.Install.SemVer.TryParse(installedVersion, out installed) && PmsCollector.Core.Install.SemVer.Compare(latestVersion!, installed!) <= 0)
            {
                return new PmsCollector.Core.Install.UpdateDecision.UpToDate(installed!.ToString(), latestVersion!.ToString());
            }
            // Paths use the manifest text as given, including any leading 'v' or build metadata
            // that parsing drops.
            return new PmsCollector.Core.Install.UpdateDecision.Download(latest.Version, PmsCollector.Core.Install.UpdatePlanner.GzipPathFor(latest.Version), PmsCollector.Core.Install.UpdatePlanner.ExePathFor(latest.Version), latest.Sha256, latest.Bytes);
        }
    }
}

namespace PmsCollector.Core.Gst
{
    public sealed record GstFinding(PmsCollector.Core.Gst.GstDefect Defect, string Message, System.Nullable<PmsCollector.Core.Gst.GstReturn> Of)
    {
        /// <summary>
        /// Every defect except codes 6 and 7 is fatal; those two are advisory and do not affect Ok.
        /// </summary>
        public bool IsFatal
        {
            get
            {
                int code = (int)this.Defect;
                return code != 6 && code != 7;
            }
        }
        public override string ToString()
        {
            return $"{this.Defect}: {this.Message}";
        }
    }
    public sealed record GstVerdict(PmsCollector.Core.Gst.Gstr1 Outward, PmsCollector.Core.Gst.Gstr3b Summary, System.Collections.Generic.IReadOnlyList<PmsCollector.Core.Gst.GstFinding> Findings)
    {
        public bool Ok
        {
            get
            {
                return !System.Linq.Enumerable.Any<PmsCollector.Core.Gst.GstFinding>(this.Findings, (PmsCollector.Core.Gst.GstFinding f) => f.IsFatal);
            }
        }
        /// <summary>
        /// True only when a GSTIN defect (code 1 or 2) is present and no other fatal finding is, so
        /// the missing tax number is the sole blocker.
        /// </summary>
        public bool NeedsCompanyGstin
        {
            get
            {
                if (System.Linq.Enumerable.Any<PmsCollector.Core.Gst.GstFinding>(this.Findings, (PmsCollector.Core.Gst.GstFinding f) => IsGstinDefect(f.Defect)))
                {
                    return !System.Linq.Enumerable.Any<PmsCollector.Core.Gst.GstFinding>(this.Findings, (PmsCollector.Core.Gst.GstFinding f) => f.IsFatal && !IsGstinDefect(f.Defect));
                }
                return false;
            }
        }
        private static bool IsGstinDefect(PmsCollector.Core.Gst.GstDefect defect)
        {
            int code = (int)defect;
            return code == 1 || code == 2;
        }
        public string Summarise()
        {
            if (this.Findings.Count != 0)
            {
                // Every finding's message is listed, advisory ones too, so the text can name
                // problems even when Ok is true.
                return string.Join(" · ", System.Linq.Enumerable.Select<PmsCollector.Core.Gst.GstFinding, string>(this.Findings, (PmsCollector.Core.Gst.GstFinding f) => f.Message));
            }
            return "GST returns read and reconciled.";
        }
        public PmsCollector.Core.Gst.GstVerdict For(PmsCollector.Core.Gst.GstReturn which)
        {
            // Findings with no return set apply to both returns and are kept; the copy keeps both
            // returns and filters only the findings.
            return this with { Findings = System.Linq.Enumerable.ToList<PmsCollector.Core.Gst.GstFinding>(System.Linq.Enumerable.Where<PmsCollector.Core.Gst.GstFinding>(this.Findings, (PmsCollector.Core.Gst.GstFinding f) => !f.Of.HasValue || f.Of.Value == which)) };
        }
    }
}
