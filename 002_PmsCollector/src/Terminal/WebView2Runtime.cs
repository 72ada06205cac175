using System.Net.Http;
using Microsoft.Win32;

namespace PmsCollector.Terminal;

/// <summary>
/// Whether the WebView2 runtime is installed, and installing it when it is not.
///
/// Detection reads the EdgeUpdate client key of the evergreen runtime and its
/// <c>pv</c> version value.
/// </summary>
static class WebView2Runtime
{
    /// <summary>Evergreen runtime client id.</summary>
    const string ClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>The evergreen bootstrapper, which fetches the runtime from Microsoft at
    /// install time.</summary>
    const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Bounds the wait for the silent install; the caller's token can still end it sooner.
    /// </summary>
    static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Looks for a <c>pv</c> version string under the client key. A registration left
    /// behind without a version (empty or <c>0.0.0.0</c>) does not count as installed.
    /// </summary>
    public static bool IsInstalled()
    {
        // Machine-wide keys (32-bit view, then 64-bit view), then the per-user install.
        foreach (var (hive, path) in new[]
            {
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + ClientId),
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + ClientId),
                (Registry.CurrentUser,  @"Software\Microsoft\EdgeUpdate\Clients\" + ClientId),
            })
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key?.GetValue("pv") is string pv && pv.Length > 0 && pv != "0.0.0.0")
                    return true;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException
                                        or System.IO.IOException)
            {
                // An unreadable key is skipped.
            }
        return false;
    }

    /// <summary>
    /// Installs the evergreen runtime if it is not installed and returns whether it is
    /// installed afterwards.
    /// </summary>
    /// <param name="status">Progress sink.</param>
    public static async Task<bool> EnsureInstalledAsync(Action<string> status, CancellationToken ct)
    {
        // Returns before any download, so a PC that already has the runtime never touches the
        // network.
        if (IsInstalled()) return true;

        var dataRoot = TerminalWebView2.CompanionDataRoot;
        Directory.CreateDirectory(dataRoot);
        // The bootstrapper is written under the companion data root, which is created first so the
        // write cannot fail on a missing folder.
        var bootstrapper = Path.Combine(dataRoot, "MicrosoftEdgeWebview2Setup.exe");

        try
        {
            status("Downloading a Windows component Pia needs (Microsoft Edge WebView2)…");

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                // The five-minute client timeout covers only the download; the install has its own
                // limit.
                var bytes = await http.GetByteArrayAsync(BootstrapperUrl, ct);
                await File.WriteAllBytesAsync(bootstrapper, bytes, ct);
            }

            // Silent install through the bootstrapper.
            status("Installing Microsoft Edge WebView2 (a minute or two)…");

            var psi = new System.Diagnostics.ProcessStartInfo(bootstrapper, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException("the WebView2 bootstrapper did not start");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(InstallTimeout);
            // On timeout or cancellation the wait throws TaskCanceledException, which is caught
            // below; the bootstrapper process is left running.
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                         or InvalidOperationException
                                         or System.ComponentModel.Win32Exception
                                         or TaskCanceledException)
        {
            status("WebView2 install did not complete: " + ex.Message);
        }

        // The result comes from the registry again rather than the exit code, so a failed or
        // timed-out install still reports true if the runtime appeared anyway.
        return IsInstalled();
    }
}
