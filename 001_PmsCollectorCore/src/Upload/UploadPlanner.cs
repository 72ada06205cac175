using System.Security.Cryptography;
using PmsCollector.Core.RunState;

namespace PmsCollector.Core.Upload;

/// <summary>
/// The upload engine — hashing, presigning, uploading and the manifest — kept free of
/// any UI.
/// </summary>
/// <remarks>
/// <para>
/// <b>What is and isn't retried.</b> The three-attempt budget belongs to S3 only:
/// re-PUTting the same files after a transient error is safe, because the bytes are
/// already staged. Re-collecting MARG is not, and nothing here will do it.
/// </para>
/// </remarks>
public sealed class UploadPlanner
{
    private const int MaxAttemptsPerFile = 3;

    /// <summary>
    /// How many files one presign request stages. Kept well inside the server's 50 so a
    /// retried chunk is a small, idempotent unit of work.
    /// </summary>
    private const int PresignChunkSize = 32;

    private readonly PmsClient _client;
    private readonly ResumeStore _resumeStore;

    public UploadPlanner(PmsClient client, ResumeStore resumeStore)
    {
        _client = client;
        _resumeStore = resumeStore;
    }

    /// <summary>
    /// Reuse the run a resume record points at, or redeem and remember one. A saved
    /// session is preferred outright: redeeming the same code twice would buy a second
    /// directory and a second session for a run that already exists here.
    /// </summary>
    public async Task<ResumeState> BeginAsync(RunCredential credential, CollectorInfo collector,
        CancellationToken ct = default)
    {
        var saved = _resumeStore.Load(credential.ResumeKey);
        if (saved is not null)
        {
            _client.UseSession(saved.SessionToken);
            return saved;
        }

        ResumeState state = credential switch
        {
            RunCredential.Typed typed => await RedeemAsync(typed, collector, ct),
            // Already paired with Pia through the desktop: its credential is the record,
            // and nothing needs buying before the first upload.
            RunCredential.Paired p => new ResumeState
            {
                ResumeKey = p.ResumeKey, RunId = p.RunId, SessionToken = p.SessionToken,
                SessionExpiresAt = p.SessionExpiresAt, UploadMode = p.UploadMode
            },
            _ => throw new ArgumentOutOfRangeException(nameof(credential))
        };

        _client.UseSession(state.SessionToken);
        _resumeStore.Save(state);
        return state;
    }

    private async Task<ResumeState> RedeemAsync(RunCredential.Typed typed, CollectorInfo collector,
        CancellationToken ct)
    {
        var redeemed = await _client.RedeemAsync(typed.Code, collector, ct);
        return new ResumeState
        {
            ResumeKey = typed.ResumeKey,
            RunId = redeemed.RunId,
            SessionToken = redeemed.SessionToken,
            SessionExpiresAt = redeemed.ExpiresAt,
            UploadMode = redeemed.UploadMode
        };
    }

    /// <summary>
    /// Upload, then finalise — retrying only where doing it twice is harmless.
    /// </summary>
    public async Task<ManifestResponse> UploadAndFinalizeAsync(
        ResumeState state,
        IReadOnlyList<string> filePaths,
        CollectorInfo collector,
        IReadOnlyList<ReportOutcome> reports,
        IReadOnlyList<DatasetOutcome> datasets,
        Dictionary<string, long> timings,
        IProgress<UploadProgress>? progress = null,
        CancellationToken ct = default,
        CompanyInfo? company = null,
        RunEnding? ending = null)
    {
        // The upload's duration goes up in the manifest's timings, so it is taken before the submit.
        var sinceStart = System.Diagnostics.Stopwatch.StartNew();
        // Hash first, for every file, before presigning: the manifest needs them all and
        // hashing is local and quick next to the uploads.
        var manifestFiles = new List<ManifestFile>();
        var pending = new List<(string Path, ManifestFile File)>();

        progress?.Report(new UploadProgress("hashing", null, 0, filePaths.Count));
        foreach (var path in filePaths)
        {
            var name = Path.GetFileName(path);
            var info = new FileInfo(path);
            var entry = new ManifestFile(name, info.Length, await Sha256OfAsync(path, ct));
            manifestFiles.Add(entry);
            // Files already marked uploaded in the resume record are still hashed, since the
            // manifest lists every file, but are not sent again.
            if (!state.UploadedFiles.GetValueOrDefault(name)) pending.Add((path, entry));
        }

        if (pending.Count > 0)
        {
            // Presign in bounded chunks rather than one call for the whole set: the server
            // caps a request at 50 files, and a large capture (hundreds of datbased charts,
            // gigabytes in all) simply does not fit behind a single POST. A repeated presign
            // just issues fresh URLs, so chunking adds no new work on a retry.
            var byName = new Dictionary<string, PresignUpload>();
            // With 70 pending files this makes three presign calls, covering 32, 32 and 6 files.
            for (var i = 0; i < pending.Count; i += PresignChunkSize)
            {
                var slice = pending.Skip(i).Take(PresignChunkSize);
                var presign = await _client.PresignAsync(
                    slice.Select(p => new PresignFileRequest(p.File.Name, ContentTypeFor(p.File.Name), p.File.Bytes)), ct);

                // Uploads are indexed by name, so pending file names are assumed unique; a later
                // chunk's entry replaces an earlier one with the same name.
                foreach (var upload in presign.Uploads)
                    byName[upload.Name] = upload;
            }

            // A resumed run starts the count at the files already sent, so progress never jumps
            // back to zero.
            var done = filePaths.Count - pending.Count;
            foreach (var (path, entry) in pending)
            {
                progress?.Report(new UploadProgress("uploading", entry.Name, done, filePaths.Count));
                // If the presign response omits a requested name, this lookup throws before any
                // upload of that file.
                await UploadWithRetryAsync(byName[entry.Name], path, ct);
                state.UploadedFiles[entry.Name] = true;
                // Saving after each file means an interrupted run resumes at the first file not
                // yet sent.
                _resumeStore.Save(state);
                done++;
                progress?.Report(new UploadProgress("uploading", entry.Name, done, filePaths.Count));
            }
        }

        timings["uploadMs"] = sinceStart.ElapsedMilliseconds;
        progress?.Report(new UploadProgress("manifest", null, filePaths.Count, filePaths.Count));
        var result = await _client.SubmitManifestAsync(
            new ManifestRequest(manifestFiles, collector, reports.ToList(), datasets.ToList(), timings, company, ending), ct);

        // Marked only after the server accepts the manifest; a failed submit leaves the flag
        // clear.
        state.ManifestSubmitted = true;
        _resumeStore.Save(state);
        return result;
    }

    /// <summary>Up to three attempts per file, backing off 2s and 4s between them.</summary>
    private async Task UploadWithRetryAsync(PresignUpload upload, string path, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _client.UploadFileAsync(upload, path, ct);
                return;
            }
            catch (Exception) when (attempt < MaxAttemptsPerFile && !ct.IsCancellationRequested)
            {
                // The wait is 2^attempt seconds: 2s after the first failure, 4s after the second.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct);
            }
        }
    }

    public static async Task<string> Sha256OfAsync(string path, CancellationToken ct = default)
    {
        using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, ct);
        // Hex is lowercased so the digest is always 64 lowercase characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static string ContentTypeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".csv" => "text/csv",
        ".xml" => "application/xml",
        ".txt" or ".log" => "text/plain",
        ".json" => "application/json",
        ".zip" => "application/zip",
        ".png" => "image/png",
        ".dbf" => "application/octet-stream",
        _ => "application/octet-stream"
    };
}
