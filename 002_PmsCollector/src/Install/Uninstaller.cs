using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using PmsCollector.Core;
using PmsCollector.Core.Install;
using PmsCollector.Editions;
using PmsCollector.Terminal;

namespace PmsCollector.Install;

/// <summary>
/// Removes everything this program put anywhere: the autostart value, the uninstall entry, the
/// shortcut, the app's data trees, and then the install directory itself.
///
/// Deleting the directory is itself done by a child process the parent starts: a running EXE
/// cannot delete its own file on Windows, so the child `cmd` waits a few seconds, removes the
/// tree, and exits.
/// </summary>
internal static class Uninstaller
{
    /// <summary>
    /// Run the removal. Always returns 0: this is the end of the program's life and there is
    /// nothing sensible to do with a non-zero code.
    /// </summary>
    public static int Run()
    {
        Startup.Breadcrumb("uninstall requested");

        // Stop autostart before anything else: a reboot while this is half-done must not bring
        // the program back.
        DeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Obtafen");

        // The uninstall entry goes next; each failure here is swallowed so the rest of the removal
        // still runs.
        try { Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Obtafen", throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

        TryDelete(InstallPaths.StartMenuShortcut);

        // The data, and with it the update log, goes.
        TryDeleteTree(TerminalWebView2.CompanionDataRoot);
        // Both data trees are removed before the directory command starts, while this process can
        // still report what it did.
        TryDeleteTree(CollectorPaths.Root);

        // Delayed, because this process is running out of that directory. The grace delay lets it
        // exit first.
        string command = "ping 127.0.0.1 -n 3 >nul & rd /s /q \"" + InstallPaths.Root + "\"";
        // The child runs from the temp directory so its own working directory does not hold the
        // install tree open; ping with -n 3 gives roughly two seconds for this process to exit.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        });

        // The command is only started, never awaited: this process must exit for rd to succeed.
        return 0;
    }

    private static void DeleteValue(string keyPath, string name)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
            // A missing key yields null and a missing value is ignored, so a repeated uninstall
            // does nothing here.
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteTree(string path)
    {
        // Recursive delete fails on any locked file; what was already removed stays removed.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
