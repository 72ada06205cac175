using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using PmsCollector.Core;
using PmsCollector.Core.Install;
using PmsCollector.Editions;

namespace PmsCollector.Install;

/// <summary>
/// Finds out whether a newer build has been published for this edition and, if so, puts it in
/// place. Field edition only.
///
/// The manifest is parsed and planned against the installed version, the bytes are then checked
/// against the size and SHA-256 the manifest carries, and anything unexpected leaves the working
/// copy as it was.
/// </summary>
internal static class UpdateAgent
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Returns 0 when there is nothing to do or the swap is done, 1 on anything that means "try
    /// again some other day".
    /// </summary>
    public static int Run(CollectorSettings settings)
    {
        if (!Edition.IsField)
        {
            Log("dev edition: no background updates");
            return 0;
        }

        string canonical = InstallPaths.CanonicalExe;
        if (!File.Exists(canonical))
        {
            // Nothing at the canonical path: there is nothing to replace.
            Log("nothing installed at " + canonical + "; nothing to update");
            return 0;
        }

        // A leftover previous build from an earlier swap is cleared before this run may need the
        // side slot again.
        RemovePrevious();
        // An unreadable version is planned as "unknown"; what the planner makes of that is its own
        // rule.
        string installed = SelfInstaller.InstalledVersion(canonical) ?? "unknown";

        try
        {
            // Blocking on the async path is acceptable here: this is a one-shot background run
            // with no UI context to deadlock.
            return RunAsync(settings.MigrateBaseUrl, canonical, installed).GetAwaiter().GetResult();
        }
        catch (HttpRequestException ex) { Log($"check failed: {ex.GetType().Name}: {ex.Message}"); return 1; }
        catch (IOException ex) { Log($"check failed: {ex.GetType().Name}: {ex.Message}"); return 1; }
        catch (UnauthorizedAccessException ex) { Log($"check failed: {ex.GetType().Name}: {ex.Message}"); return 1; }
        catch (TaskCanceledException ex) { Log($"check failed: {ex.GetType().Name}: {ex.Message}"); return 1; }
        catch (OperationCanceledException ex) { Log($"check failed: {ex.GetType().Name}: {ex.Message}"); return 1; }
    }

    private static async Task<int> RunAsync(string migrateBaseUrl, string canonical, string installed)
    {
        // The base comes from settings, the same value the spool's requests already use, so the
        // updater and the collector cannot disagree. Downloads go to the same host as the ingest.
        using var http = new HttpClient { BaseAddress = new Uri(migrateBaseUrl.TrimEnd('/') + "/"), Timeout = Timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Obtafen/{BuildInfo.Version} (updater)");

        using HttpResponseMessage manifestResponse = await http.GetAsync("latest.json");
        if (!manifestResponse.IsSuccessStatusCode)
        {
            Log($"latest.json {(int)manifestResponse.StatusCode} from {http.BaseAddress}; installed {installed}");
            return 1;
        }

        string json = await manifestResponse.Content.ReadAsStringAsync();
        if (!ReleaseManifest.TryParse(json, out ReleaseManifest? manifest, out string reason))
        {
            Log("refused: " + reason);
            return 1;
        }

        switch (UpdatePlanner.Plan(installed, manifest))
        {
            case UpdateDecision.UpToDate u:
                Log($"up to date: installed {u.Installed}, latest {u.Latest}");
                return 0;
            case UpdateDecision.Refused r:
                Log("refused: " + r.Reason);
                return 1;
            case UpdateDecision.Download d:
                // Only a Download decision ever touches the disk; every other outcome leaves the
                // install as it was.
                return await DownloadAndSwapAsync(http, d, canonical, installed);
            default:
                return 1;
        }
    }

    private static async Task<int> DownloadAndSwapAsync(HttpClient http, UpdateDecision.Download d, string canonical, string installed)
    {
        // The gzip form is tried first; the plain exe is the fallback.
        Directory.CreateDirectory(InstallPaths.Staging);
        string staged = Path.Combine(InstallPaths.Staging, "Obtafen-" + d.Version + ".exe");

        Log($"update available: installed {installed}, latest {d.Version} ({d.Bytes} bytes)");

        (long Bytes, string Sha256)? fetched =
            await FetchAsync(http, d.GzipPath.TrimStart('/'), staged, gzip: true)
            ?? await FetchAsync(http, d.ExePath.TrimStart('/'), staged, gzip: false);
        if (fetched is null)
        {
            Log($"neither {d.GzipPath} nor {d.ExePath} could be fetched");
            return 1;
        }

        (long bytes, string sha256) = fetched.Value;
        // Size and hash are both compared to the decompressed bytes, so the manifest must describe
        // the exe, not the gzip file.
        if (bytes != d.Bytes || !string.Equals(sha256, d.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log($"verification failed: got {bytes} bytes sha256 {sha256}, manifest says {d.Bytes} / {d.Sha256}; discarded");
            TryDelete(staged);
            return 1;
        }

        // The old build goes to the side slot first, then the new one moves in, so an
        // interruption still leaves a program on disk.
        File.Move(canonical, InstallPaths.PreviousExe, overwrite: true);
        // If the new build cannot move in, the old one is put back and the error rethrown, so the
        // caller logs it and returns 1.
        try { File.Move(staged, canonical); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { File.Move(InstallPaths.PreviousExe, canonical, overwrite: true); throw; }

        RemovePrevious();

        try
        {
            using RegistryKey? uninstall = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Obtafen", writable: true);
            // A failure here is only logged: the swap is already done, so the result is still 0.
            uninstall?.SetValue("DisplayVersion", d.Version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log("uninstall entry not updated: " + ex.Message);
        }

        Log($"updated {installed} -> {d.Version}");
        return 0;
    }

    /// <summary>
    /// Downloads and hashes one payload. A 404, any other failure status or a gzip body that does
    /// not decompress is reported as null rather than an exception - that is the ordinary reason
    /// to take the other form of the same payload, or to stop.
    ///
    /// The body is hashed and streamed to the staging file in ONE pass: the two readings of the
    /// same bytes cannot disagree, and a payload is not buffered in memory to be hashed afterwards.
    /// </summary>
    private static async Task<(long Bytes, string Sha256)?> FetchAsync(HttpClient http, string path, string dest, bool gzip)
    {
        using HttpResponseMessage response = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode)
        {
            Log($"{path}: {(int)response.StatusCode}");
            return null;
        }

        using Stream raw = await response.Content.ReadAsStreamAsync();
        using Stream wire = gzip ? new GZipStream(raw, CompressionMode.Decompress) : raw;

        long bytes = 0;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            // FileShare.None keeps anything else from reading a half-written staging file.
            using (var file = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await wire.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    hash.AppendData(buffer, 0, read);
                    bytes += read;
                }
            }
        }
        catch (InvalidDataException ex)
        {
            // A body that does not decompress is a failed fetch too; its partial file goes.
            Log($"{path}: {ex.Message}");
            TryDelete(dest);
            return null;
        }

        // Lower-case hex; the comparison ignores case anyway, so either manifest casing matches.
        return (bytes, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// Deleted, not renamed to something else: a stale copy of the previous build would look like
    /// a way out of an update that never finished. A file still locked is left for the next run.
    /// </summary>
    private static void RemovePrevious()
    {
        TryDelete(InstallPaths.PreviousExe);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Appends to the update log, and breadcrumbs the same line.</summary>
    public static void Log(string line)
    {
        try
        {
            // The log root may have been removed by an uninstall, so it is recreated before every
            // append.
            CollectorPaths.EnsureRoot();
            File.AppendAllText(InstallPaths.UpdateLog,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{BuildInfo.Version} {line}{Environment.NewLine}");
        }
        catch (Exception) { /* the update path does not bring the machine down */ }

        // The breadcrumb runs even when the file append failed.
        Startup.Breadcrumb("update: " + line);
    }
}
