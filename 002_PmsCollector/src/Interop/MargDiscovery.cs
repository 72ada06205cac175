using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PmsCollector.Interop;

/// <summary>The executable the collector drives and the way it was found.</summary>
public sealed record MargLocation(string Path, string Via);

/// <summary>
/// Finds where MARGERP actually lives, from the data the machine already keeps, so the
/// collector does not depend on a single assumed install path.
/// </summary>
public static class MargDiscovery
{
    /// <summary>
    /// Compared case-insensitively against the file name only, so a candidate in any folder matches
    /// as long as the name is right.
    /// </summary>
    private const string ExeName = "margwin.exe";

    /// <summary>
    /// Wall-clock limit for the whole drive sweep, checked between directories; one slow directory
    /// listing can still overrun it.
    /// </summary>
    private static readonly TimeSpan ScanBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Folder names the filesystem sweep never descends into. None of them are where a
    /// clinic's MARG lives, and entering them only costs time.
    /// </summary>
    private static readonly string[] SkippedRoots =
    [
        "Windows",
        "$Recycle.Bin",
        "System Volume Information",
        "PerfLogs",
    ];

    /// <summary>
    /// The strongest evidence first: a process that is already running, then the known
    /// install paths, then anything that points at it, then the filesystem itself.
    /// </summary>
    public static MargLocation? Find()
        => FromRunningProcess()
           ?? FromKnownPaths()
           ?? FromShortcuts()
           ?? FromRegistry()
           ?? FromDriveScan();

    /// <summary>
    /// Requires both the right file name and an existing file, so a stale shortcut, registry value
    /// or App Paths entry pointing at a deleted install is rejected rather than returned.
    /// </summary>
    private static bool IsMargExe(string? path) =>
        path is not null
        && string.Equals(System.IO.Path.GetFileName(path), ExeName, StringComparison.OrdinalIgnoreCase)
        && File.Exists(path);

    /// <summary>
    /// Asks each running MARG process for the path of its main module.
    /// </summary>
    private static MargLocation? FromRunningProcess()
    {
        // Each Process returned here holds a handle, so every one is disposed in the finally,
        // including the one whose path is returned.
        foreach (var process in Process.GetProcessesByName(MargWindow.ProcessName))
        {
            try
            {
                // Reading MainModule fails for a process of another bitness or one running
                // elevated while the collector is not, which is why those two exceptions are
                // caught per process.
                var path = process.MainModule?.FileName;
                if (IsMargExe(path))
                {
                    // IsMargExe has already ruled out null, so the null-forgiving operator only
                    // quiets the compiler.
                    return new MargLocation(path!, "running process");
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // The module cannot be read for this process; try the next one.
            }
            finally
            {
                process.Dispose();
            }
        }
        return null;
    }

    private static MargLocation? FromKnownPaths()
    {
        // The first existing path in array order wins, so the upper-case MARGERP folder is
        // preferred when several exist.
        var hit = MargWindow.DefaultExePaths.FirstOrDefault(File.Exists);
        return hit is null ? null : new MargLocation(hit, "known install path");
    }

    private static MargLocation? FromShortcuts()
    {
        var folders = new[]
        {
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
        };

        foreach (var folder in folders)
        {
            string root;
            // A folder that cannot be resolved on this platform is skipped instead of ending the
            // search.
            try { root = Environment.GetFolderPath(folder); }
            catch (PlatformNotSupportedException) { continue; }
            // GetFolderPath returns an empty string when the folder is not defined for this
            // account, so that case is skipped along with a missing directory.
            if (root.Length == 0 || !Directory.Exists(root)) continue;

            // The depth limit keeps a deep Start Menu tree from being walked in full; the list is
            // materialised inside EnumerateSafely, so an access error ends only this folder.
            foreach (var link in EnumerateSafely(root, "*.lnk", maxDepth: 3))
            {
                // A link whose target cannot be read gives back something IsMargExe rejects, and
                // the search moves on to the next link.
                var target = Install.ShellLink.ReadTarget(link);
                if (IsMargExe(target))
                {
                    return new MargLocation(target!, "shortcut " + link);
                }
            }
        }
        return null;
    }

    private static MargLocation? FromRegistry()
    {
        // App Paths is where Windows itself registers an application for the shell, and is
        // the single most direct answer the registry can give to "where is X".
        const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + ExeName;
        // Both the native and the 32-bit redirected views are read, and machine-wide entries
        // before per-user ones, so the first readable hit in that order wins.
        foreach (var root in new[] { appPaths, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + ExeName })
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // A null value name reads the key's default value, which is where App Paths keeps
                // the full executable path.
                if (ReadString(hive, root, null) is { } path && IsMargExe(path))
                {
                    return new MargLocation(path, "registry App Paths");
                }
            }
        }

        // Software that never registers App Paths can still be found through its own
        // uninstall entry, from its install location or its display icon.
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var root in new[] { uninstall, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                RegistryKey? key;
                try { key = hive.OpenSubKey(root); }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    continue;
                }
                if (key is null) continue;

                using (key)
                    foreach (var name in key.GetSubKeyNames())
                    {
                        var entry = ReadString(hive, $"{root}\\{name}", "DisplayName");
                        // Any uninstall entry whose display name contains "marg" in any case is a
                        // candidate; the real check is that the derived path is an existing
                        // margwin.exe.
                        if (entry is null || !entry.Contains("marg", StringComparison.OrdinalIgnoreCase)) continue;

                        if (ReadString(hive, $"{root}\\{name}", "InstallLocation") is { Length: > 0 } location)
                        {
                            // InstallLocation is sometimes stored with surrounding quotes, which
                            // would make Combine produce a path that never exists.
                            var candidate = System.IO.Path.Combine(location.Trim('"'), ExeName);
                            if (IsMargExe(candidate))
                            {
                                return new MargLocation(candidate, $"registry Uninstall '{entry}'");
                            }
                        }

                        // DisplayIcon takes the form path,index; the icon index is dropped after
                        // the comma and the quotes are trimmed. For example
                        // "C:\MARG\margwin.exe",0 becomes C:\MARG\margwin.exe.
                        var icon = ReadString(hive, $"{root}\\{name}", "DisplayIcon")?.Split(',')[0].Trim('"');
                        if (IsMargExe(icon))
                        {
                            return new MargLocation(icon!, $"registry Uninstall '{entry}' icon");
                        }
                    }
            }
        }
        return null;
    }

    /// <summary>
    /// The last resort, and deliberately bounded: only fixed drives, only the folders at the
    /// root plus one level below them, and a time budget.
    /// </summary>
    private static MargLocation? FromDriveScan()
    {
        var stopwatch = Stopwatch.StartNew();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Checked between drives as well, so a budget spent on an earlier drive stops the scan
            // before it touches the next one.
            if (stopwatch.Elapsed > ScanBudget) break;

            bool ready;
            try
            {
                // IsReady and DriveType can throw on a drive that disappears mid-scan; such a
                // drive is skipped.
                ready = drive.DriveType == DriveType.Fixed && drive.IsReady;
            }
            catch (IOException)
            {
                continue;
            }
            if (!ready) continue;

            foreach (var dir in EnumerateDirectoriesSafely(drive.RootDirectory.FullName))
            {
                // Running out of budget means the scan gives up with no result; it does not go on
                // to other drives.
                if (stopwatch.Elapsed > ScanBudget) return null;
                // The exclusions apply only at the root level; the same names found one level down
                // are still searched.
                if (SkippedRoots.Contains(System.IO.Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase)) continue;

                var candidate = System.IO.Path.Combine(dir, ExeName);
                if (File.Exists(candidate))
                {
                    return new MargLocation(candidate, "drive scan");
                }

                foreach (var sub in EnumerateDirectoriesSafely(dir))
                {
                    if (stopwatch.Elapsed > ScanBudget) return null;
                    candidate = System.IO.Path.Combine(sub, ExeName);
                    if (File.Exists(candidate))
                    {
                        return new MargLocation(candidate, "drive scan");
                    }
                }
            }
        }
        return null;
    }

    private static string? ReadString(RegistryKey root, string key, string? valueName)
    {
        try
        {
            using var sub = root.OpenSubKey(key);
            // A value that exists but is not a string, such as an expandable or binary value,
            // comes back as null through the as cast.
            return sub?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable key is treated as "not present" rather than failing the whole discovery.
            return null;
        }
    }

    private static IEnumerable<string> EnumerateSafely(string root, string pattern, int maxDepth)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = maxDepth,
            IgnoreInaccessible = true,
        };
        try
        {
            // Materialised with ToList so that enumeration errors surface inside this try rather
            // than later in the caller's foreach.
            return Directory.EnumerateFiles(root, pattern, options).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static IEnumerable<string> EnumerateDirectoriesSafely(string root)
    {
        try
        {
            // Only the direct children are returned, with no recursion, and the list is built here
            // so any exception is caught here.
            return Directory.EnumerateDirectories(root).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
