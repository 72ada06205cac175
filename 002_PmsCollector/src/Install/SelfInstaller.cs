using System.Diagnostics;

namespace PmsCollector.Install;

/// <summary>What the updater learns from the build already installed on disk.</summary>
internal static class SelfInstaller
{
    /// <summary>
    /// The SemVer text of the exe at <paramref name="exePath"/>, in the form
    /// <see cref="PmsCollector.Core.BuildInfo.Version"/> gives for a running build, so the two
    /// rank alike; null when the file is missing or carries no version.
    /// </summary>
    public static string? InstalledVersion(string exePath)
    {
        try
        {
            // The product version is the assembly's informational version, the text BuildInfo reads.
            var text = FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The SDK appends +commit metadata; SemVer ignores it for ranking, so it is cut here too.
            var plus = text.IndexOf('+');
            return plus < 0 ? text.Trim() : text[..plus].Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
