// Stand-in for the Obtafen service: serves the calls the collector makes, with state in memory.
// Start: dotnet run --project stubs/ObtafenServer [--urls URL] [--releases DIR] [--data DIR]
//   --urls      default http://127.0.0.1:5080
//   --releases  one folder per version holding Pia.exe; default releases/ under the content root
//               (stubs/ObtafenServer/releases when started with dotnet run)
//   --data      where uploaded files and print payloads are kept; default obtafen-stand-in under the temp folder
// The other parties (the owner's phone, the Obtafen app, shop staff) act through the stub/... routes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObtafenServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
// Bundle files run to gigabytes; Kestrel's 30 MB default would refuse them.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
var app = builder.Build();

S.ReleasesDir = Path.GetFullPath(builder.Configuration["releases"] ?? Path.Combine(app.Environment.ContentRootPath, "releases"));
S.DataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "obtafen-stand-in"));
Directory.CreateDirectory(S.DataDir);
app.Logger.LogInformation("releases: {Releases}; data: {Data}", S.ReleasesDir, S.DataDir);

static IResult Err(int status, string error, string? name = null) => Results.Json(new ErrorBody(error, name), S.Json, statusCode: status);
static string BaseOf(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/";
static string? Bearer(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
}
static Run? SessionRun(HttpContext ctx)
{
    var token = Bearer(ctx);
    lock (S.Gate)
        return S.Runs.Values.FirstOrDefault(r => r.SessionToken == token && r.SessionExpiresAt > DateTimeOffset.UtcNow);
}
static Agent? TokenAgent(HttpContext ctx)
{
    var token = Bearer(ctx);
    lock (S.Gate)
        return token is not null && S.AgentTokens.TryGetValue(token, out var t) && t.ExpiresAt > S.NowMs
               && S.Agents.TryGetValue(t.AgentId, out var a) && !a.Revoked ? a : null;
}
var noSession = Err(401, "A valid session token is required.");
var noAgent = Err(401, "A valid agent token is required.");

// ── Ingest ────────────────────────────────────────────────────────────────

app.MapPost("stub/codes", () =>
{
    lock (S.Gate)
    {
        var code = S.NewCode("PIA");
        S.MigrationCodes[code] = false;
        return Results.Json(new { code });
    }
});

app.MapPost("collector/redeem", (RedeemIn body) =>
{
    var code = body.Code?.Trim().ToUpperInvariant() ?? "";
    lock (S.Gate)
    {
        if (!S.MigrationCodes.TryGetValue(code, out var used)) return Err(404, "That migration code is not known", code);
        if (used) return Err(409, "That migration code has already been used", code);
        S.MigrationCodes[code] = true;
        var run = Run.Create();
        run.Collector = body.Collector;
        return Results.Json(new { runId = run.RunId, sessionToken = run.SessionToken, expiresAt = S.Iso(run.SessionExpiresAt), uploadMode = "presign" });
    }
});

app.MapPost("collector/profile", (ProfileIn body, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    lock (S.Gate) { run.Profile = body.Profile; run.UpdatedAt = DateTimeOffset.UtcNow; }
    return Results.Json(new { ok = true });
});

app.MapPost("collector/heartbeat", (JsonElement body, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    lock (S.Gate)
    {
        // Acknowledged commands leave the queue; the rest ride on every answer until they are.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("ackCommandIds", out var acks) && acks.ValueKind == JsonValueKind.Array)
        {
            var ids = acks.EnumerateArray().Select(a => a.ToString()).ToHashSet();
            run.Commands.RemoveAll(c => ids.Contains(c.Id));
        }
        run.LastHeartbeat = body.Clone();
        run.LastHeartbeatAt = run.UpdatedAt = DateTimeOffset.UtcNow;
        if (run.Status == "waiting") run.Status = "running";
        return Results.Json(new { ok = true, commands = run.Commands.ToList() });
    }
});

app.MapPost("collector/presign", (PresignIn body, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    var files = body.Files ?? [];
    if (files.Count > 50) return Err(400, "At most 50 files can be presigned at once", files.Count.ToString());
    if (files.FirstOrDefault(f => !S.IsPlainName(f.Name) || f.Bytes < 0) is { } bad)
        return Err(400, "This file name or size cannot be uploaded", bad.Name);
    lock (S.Gate)
    {
        var uploads = files.Select(f =>
        {
            var slot = new Slot(f.Name!, string.IsNullOrEmpty(f.ContentType) ? "application/octet-stream" : f.ContentType, f.Bytes);
            run.Slots[slot.Name] = slot;
            // Relative to the API base: the collector resolves it there and sends its bearer along.
            return new { name = slot.Name, url = $"collector/runs/{run.RunId}/files/{Uri.EscapeDataString(slot.Name)}", contentType = slot.ContentType };
        }).ToList();
        return Results.Json(new { uploads });
    }
});

app.MapPut("collector/runs/{runId}/files/{name}", async (string runId, string name, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    if (run.RunId != runId) return Err(403, "This session belongs to another run", runId);
    Slot? slot;
    lock (S.Gate) run.Slots.TryGetValue(name, out slot);
    if (slot is null) return Err(404, "No upload was presigned for this file", name);

    var dir = Path.Combine(S.DataDir, "runs", runId);
    Directory.CreateDirectory(dir);
    var path = Path.Combine(dir, name);
    var part = path + "." + S.NewId("") + ".part";
    long bytes = 0;
    string sha;
    using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
    {
        await using (var file = File.Create(part))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await ctx.Request.Body.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                bytes += read;
            }
        }
        sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
    if (bytes != slot.Bytes)
    {
        File.Delete(part);
        return Err(422, $"The upload was {bytes} bytes, not the {slot.Bytes} it was presigned for", name);
    }
    File.Move(part, path, overwrite: true);
    lock (S.Gate)
    {
        run.Files[name] = new StoredFile(name, bytes, sha);
        run.UpdatedAt = DateTimeOffset.UtcNow;
        if (run.ManifestTotals is null) run.Status = "uploading";
    }
    return Results.Ok();
});

string[] endingKinds = ["done", "done-empty", "stopped", "failed", "refused", "superseded"];
app.MapPost("collector/manifest", (JsonElement body, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    var manifest = body.Deserialize<ManifestIn>(S.Json);
    if (manifest is null) return Err(400, "The manifest is empty");
    var files = manifest.Files ?? [];
    lock (S.Gate)
    {
        foreach (var f in files)
        {
            if (f.Name is null || !run.Files.TryGetValue(f.Name, out var got))
                return Err(422, "This file was listed but never arrived", f.Name);
            if (got.Bytes != f.Bytes)
                return Err(422, $"This file arrived with {got.Bytes} bytes, not the {f.Bytes} listed", f.Name);
            if (!string.Equals(got.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase))
                return Err(422, "The sha256 of this file does not match what arrived", f.Name);
        }
        if (manifest.Ending is { } ending && !endingKinds.Contains(ending.Kind))
            return Err(422, "This ending kind is not known", ending.Kind);

        run.Manifest = body.Clone();
        run.ManifestTotals = (files.Count, files.Sum(f => f.Bytes));
        run.Status = manifest.Ending?.Kind ?? "received";
        run.UpdatedAt = DateTimeOffset.UtcNow;
        return Results.Json(new { ok = true, runId = run.RunId, status = run.Status, files = run.Totals.Files, totalBytes = run.Totals.Bytes });
    }
});

app.MapGet("collector/runs/{runId}/status", (string runId, HttpContext ctx) =>
{
    if (SessionRun(ctx) is not { } run) return noSession;
    if (run.RunId != runId) return Err(403, "This session belongs to another run", runId);
    lock (S.Gate)
        return Results.Json(new { runId, status = run.Status, files = run.Totals.Files, totalBytes = run.Totals.Bytes, updatedAt = S.Iso(run.UpdatedAt) });
});

string[] commandKinds = ["stop", "continue", "retry"];
app.MapPost("stub/runs/{runId}/commands", (string runId, CommandIn body) =>
{
    lock (S.Gate)
    {
        if (!S.Runs.TryGetValue(runId, out var run)) return Err(404, "No such run", runId);
        if (!commandKinds.Contains(body.Kind)) return Err(400, "A command is stop, continue or retry", body.Kind);
        var command = new RunCommand(S.NewId("cmd_"), body.Kind!, S.Iso(DateTimeOffset.UtcNow), "owner-stand-in");
        run.Commands.Add(command);
        return Results.Json(command);
    }
});

app.MapGet("stub/runs/{runId}", (string runId) =>
{
    lock (S.Gate)
    {
        if (!S.Runs.TryGetValue(runId, out var run)) return Err(404, "No such run", runId);
        JsonElement? ending = run.Manifest is { } m && m.TryGetProperty("ending", out var e) ? e : null;
        return Results.Json(new
        {
            runId, status = run.Status, createdAt = S.Iso(run.CreatedAt), updatedAt = S.Iso(run.UpdatedAt),
            sessionExpiresAt = S.Iso(run.SessionExpiresAt), collector = run.Collector, profile = run.Profile,
            lastHeartbeatAt = run.LastHeartbeatAt is { } h ? S.Iso(h) : null, lastHeartbeat = run.LastHeartbeat,
            presigned = run.Slots.Values.ToList(), files = run.Files.Values.ToList(), pendingCommands = run.Commands.ToList(),
            manifest = run.Manifest, ending,
        });
    }
});

// ── Pairing ───────────────────────────────────────────────────────────────

app.MapPost("migrate/pair", (ProfileIn body, HttpContext ctx) =>
{
    string? machine = null;
    if (body.Profile is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty("machineName", out var n) && n.ValueKind == JsonValueKind.String)
        machine = n.GetString();
    lock (S.Gate)
    {
        var pair = new Pairing { Nonce = S.NewId(""), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10) };
        S.Pairings[pair.Nonce] = pair;
        // The phone reads the nonce from the QR code; a person trying the collector reads it here.
        app.Logger.LogInformation("pairing {Nonce}: claim it with POST stub/pair/{Nonce}/claim", pair.Nonce, pair.Nonce);
        return Results.Json(new
        {
            nonce = pair.Nonce, url = $"{BaseOf(ctx)}stub/pair/{pair.Nonce}/claim",
            headline = "Connect " + (machine ?? "this PC") + " to your shop",
            expiresAt = S.Iso(pair.ExpiresAt), pollIntervalMs = 2000,
        });
    }
});

app.MapGet("migrate/pair/{nonce}", (string nonce) =>
{
    lock (S.Gate)
    {
        if (!S.Pairings.TryGetValue(nonce, out var pair)) return Results.NotFound();
        if (pair.Run is { } run)
        {
            // The credential is handed over once; the nonce is spent with it.
            S.Pairings.Remove(nonce);
            return Results.Json(new
            {
                runId = run.RunId, sessionToken = run.SessionToken, expiresAt = S.Iso(run.SessionExpiresAt),
                locationId = S.LocationId, locationName = S.LocationName, uploadMode = "presign",
            });
        }
        if (pair.ExpiresAt <= DateTimeOffset.UtcNow) { S.Pairings.Remove(nonce); return Results.NotFound(); }
        return Results.NoContent();
    }
});

app.MapPost("stub/pair/{nonce}/claim", (string nonce) =>
{
    lock (S.Gate)
    {
        if (!S.Pairings.TryGetValue(nonce, out var pair) || (pair.Run is null && pair.ExpiresAt <= DateTimeOffset.UtcNow))
            return Err(404, "No such connection code, or it has expired", nonce);
        if (pair.Run is not null) return Err(409, "This connection code has already been claimed", nonce);
        pair.Run = Run.Create();
        return Results.Json(new { runId = pair.Run.RunId, locationId = S.LocationId, locationName = S.LocationName });
    }
});

// ── Shop printing ─────────────────────────────────────────────────────────

app.MapPost("stub/print-codes", () =>
{
    lock (S.Gate)
    {
        var code = S.NewCode("PRN");
        S.PrintCodes[code] = false;
        return Results.Json(new { code });
    }
});

app.MapPost("print/agent/enroll", (EnrollIn body) =>
{
    var code = body.Code?.Trim().ToUpperInvariant() ?? "";
    lock (S.Gate)
    {
        if (!S.PrintCodes.TryGetValue(code, out var used)) return Err(404, "That enrollment code is not known", code);
        if (used) return Err(409, "That enrollment code has already been used", code);
        S.PrintCodes[code] = true;
        var agent = new Agent
        {
            AgentId = S.NewId("agt_"), Secret = S.NewId("sec_") + S.NewId(""),
            MachineName = body.MachineName ?? "", Version = body.Version ?? "",
        };
        S.Agents[agent.AgentId] = agent;
        return Results.Json(new { agentId = agent.AgentId, agentSecret = agent.Secret, locationId = S.LocationId, tenantId = S.TenantId });
    }
});

app.MapPost("print/agent/token", (TokenIn body) =>
{
    lock (S.Gate)
    {
        if (body.AgentId is null || !S.Agents.TryGetValue(body.AgentId, out var agent) || agent.Revoked
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(body.AgentSecret ?? ""), Encoding.UTF8.GetBytes(agent.Secret)))
            return Err(401, "This agent is unknown or has been disconnected", body.AgentId);
        var token = S.NewId("tok_") + S.NewId("");
        var expiresAt = S.NowMs + 15 * 60 * 1000;
        S.AgentTokens[token] = (agent.AgentId, expiresAt);
        return Results.Json(new { token, expiresAt });
    }
});

app.MapPost("stub/agents/{agentId}/revoke", (string agentId) =>
{
    lock (S.Gate)
    {
        if (!S.Agents.TryGetValue(agentId, out var agent)) return Err(404, "No such agent", agentId);
        agent.Revoked = true;
        foreach (var t in S.AgentTokens.Where(t => t.Value.AgentId == agentId).Select(t => t.Key).ToList())
            S.AgentTokens.Remove(t);
        return Results.Json(new { agentId, revoked = true });
    }
});

app.MapPost("api/print/agent/heartbeat", (JsonElement body, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    lock (S.Gate)
    {
        agent.LastHeartbeat = body.Clone();
        if (body.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String) agent.Version = v.GetString()!;
        var printers = S.Printers.Values.Where(p => p.Reach.Agent.AgentId == agent.AgentId).ToList();
        return Results.Json(new { ok = true, printers });
    }
});

app.MapPost("api/print/agent/claim", (ClaimIn body, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    var max = Math.Clamp(body.Max ?? 1, 1, 50);
    var wanted = (body.PrinterIds ?? []).ToHashSet();
    lock (S.Gate)
    {
        var now = S.NowMs;
        // Queued jobs, and leased ones whose lease ran out, on this agent's active printers.
        var jobs = S.Jobs.Where(j => wanted.Contains(j.PrinterId)
                && S.Printers.TryGetValue(j.PrinterId, out var p) && p.IsActive && p.Reach.Agent.AgentId == agent.AgentId
                && j.ExpiresAt > now && (j.State == "queued" || (j.State == "leased" && j.LeaseExpiresAt <= now)))
            .Take(max).ToList();
        var claimed = jobs.Select(j =>
        {
            j.State = "leased";
            j.ClaimedBy = agent.AgentId;
            j.ClaimKind = "agent";
            j.LeaseExpiresAt = now + 120_000;
            j.Attempts++;
            j.UpdatedAt = now;
            return new { job = j, printer = S.Printers[j.PrinterId], payloadUrl = $"api/print/agent/jobs/{j.Id}/payload", leaseExpiresAt = j.LeaseExpiresAt.Value };
        }).ToList();
        return Results.Json(new { jobs = claimed });
    }
});

app.MapGet("api/print/agent/jobs/{jobId}/payload", (string jobId, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    lock (S.Gate)
    {
        if (S.Jobs.FirstOrDefault(j => j.Id == jobId) is not { } job) return Err(404, "No such job", jobId);
        if (job.ClaimedBy != agent.AgentId || job.State is not ("leased" or "printing"))
            return Err(403, "This job is not leased to this agent", jobId);
        return Results.File(Path.Combine(S.DataDir, job.PayloadR2Key), "application/octet-stream");
    }
});

string[] transitionTargets = ["printing", "sent", "failed", "uncertain"];
app.MapPost("api/print/agent/jobs/{jobId}/transition", (string jobId, TransitionIn body, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    lock (S.Gate)
    {
        var now = S.NowMs;
        if (S.Jobs.FirstOrDefault(j => j.Id == jobId) is not { } job) return Err(404, "No such job", jobId);
        if (job.ClaimedBy != agent.AgentId) return Err(403, "This job is not leased to this agent", jobId);
        if (job.State is not ("leased" or "printing")) return Err(409, $"This job is already {job.State}", jobId);
        if (job.LeaseExpiresAt <= now) return Err(409, "The lease on this job has run out", jobId);
        if (!transitionTargets.Contains(body.To)) return Err(400, "A job moves to printing, sent, failed or uncertain", body.To);

        job.State = body.To!;
        if (body.Checkpoint is { } cp) job.Checkpoint = cp;
        if (body.Evidence is not null) job.Evidence = body.Evidence;
        if (body.Error is not null) job.Error = body.Error;
        if (job.State == "printing") job.LeaseExpiresAt = now + 120_000;
        else job.TerminalAt = now;
        job.UpdatedAt = now;
        return Results.Json(new { job });
    }
});

app.MapPost("stub/printers", (PrinterIn body) =>
{
    lock (S.Gate)
    {
        if (body.AgentId is null || !S.Agents.ContainsKey(body.AgentId)) return Err(404, "No such agent", body.AgentId);
        if (string.IsNullOrWhiteSpace(body.WinName)) return Err(400, "winName is required");
        if (body.Payloads is not { Length: > 0 }) return Err(400, "payloads must name at least one payload kind");
        var printer = new PrinterRecord(S.NewId("prn_"), body.WinName, "agent", body.Payloads,
            new PrinterReach(new AgentReach(body.AgentId, body.WinName, body.Mode ?? "raw")), true);
        S.Printers[printer.Id] = printer;
        return Results.Json(printer);
    }
});

app.MapPost("stub/print-jobs", (PrintJobIn body) =>
{
    byte[] payload;
    try { payload = Convert.FromBase64String(body.PayloadBase64 ?? ""); }
    catch (FormatException) { return Err(400, "payloadBase64 is not base64"); }
    lock (S.Gate)
    {
        if (body.PrinterId is null || !S.Printers.TryGetValue(body.PrinterId, out var printer)) return Err(404, "No such printer", body.PrinterId);
        if (!printer.Payloads.Contains(body.PayloadKind)) return Err(422, "This printer does not take this payload kind", body.PayloadKind);
        var now = S.NowMs;
        var job = new Job
        {
            Id = S.NewId("job_"), PrinterId = printer.Id, PayloadKind = body.PayloadKind!,
            PageSpec = body.PageSpec ?? new PageSpec(null, null, null, null, null),
            CreatedAt = now, UpdatedAt = now, ExpiresAt = now + 24 * 3600 * 1000L,
        };
        job.DocRef = job.Id;
        job.PayloadR2Key = "print/" + job.Id;
        Directory.CreateDirectory(Path.Combine(S.DataDir, "print"));
        File.WriteAllBytes(Path.Combine(S.DataDir, job.PayloadR2Key), payload);
        S.Jobs.Add(job);
        return Results.Json(job);
    }
});

app.MapGet("stub/print-jobs", () =>
{
    lock (S.Gate) return Results.Json(S.Jobs.ToList());
});

// ── Terminal sign-in ──────────────────────────────────────────────────────

app.MapPost("terminal/login-challenges", (ChallengeIn body, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    lock (S.Gate)
    {
        var c = new Challenge { Id = S.NewId("chl_"), AgentId = agent.AgentId, MachineLabel = body.MachineLabel ?? "", ExpiresAt = S.NowMs + 120_000 };
        S.Challenges[c.Id] = c;
        app.Logger.LogInformation("sign-in challenge {Id}: approve it with POST stub/login-challenges/{Id}/approve", c.Id, c.Id);
        return Results.Json(new { challenge_id = c.Id, qr_payload = $"{BaseOf(ctx)}stub/login-challenges/{c.Id}/approve", expires_at = c.ExpiresAt });
    }
});

app.MapPost("terminal/login-challenges/{id}/claim", (string id, HttpContext ctx) =>
{
    if (TokenAgent(ctx) is not { } agent) return noAgent;
    lock (S.Gate)
    {
        if (!S.Challenges.TryGetValue(id, out var c) || (c.ApprovedBy is null && c.ExpiresAt <= S.NowMs))
            return Err(404, "No such sign-in, or it has expired", id);
        if (c.AgentId != agent.AgentId) return Err(403, "This sign-in belongs to another terminal", id);
        if (c.Claimed) return Err(410, "This sign-in has already been claimed", id);
        if (c.ApprovedBy is not { } user) return Results.Json(new { state = "pending" });

        c.Claimed = true;
        var exp = DateTimeOffset.UtcNow.AddHours(8).ToUnixTimeSeconds();
        var sessionId = S.NewId("tss_");
        return Results.Json(new
        {
            state = "approved",
            bundle = new
            {
                auth_token = S.Jwt(new { sub = user.UserId, sid = sessionId, exp }),
                session_id = sessionId,
                user = new { id = user.UserId, email = user.Email, full_name = user.FullName },
                select = new
                {
                    location_token = S.Jwt(new { sub = user.UserId, location_id = S.LocationId, tenant_id = S.TenantId, exp }),
                    location_id = S.LocationId, location_name = S.LocationName, tenant_id = S.TenantId,
                },
            },
        });
    }
});

app.MapPost("stub/login-challenges/{id}/approve", (string id, ApproveIn body) =>
{
    lock (S.Gate)
    {
        if (!S.Challenges.TryGetValue(id, out var c) || c.ExpiresAt <= S.NowMs) return Err(404, "No such sign-in, or it has expired", id);
        if (c.ApprovedBy is not null) return Err(409, "This sign-in has already been approved", id);
        if (string.IsNullOrWhiteSpace(body.UserId)) return Err(400, "userId is required");
        c.ApprovedBy = body;
        return Results.Json(new { challengeId = id, state = "approved" });
    }
});

// ── Updates ───────────────────────────────────────────────────────────────

app.MapGet("latest.json", () =>
{
    var newest = Directory.Exists(S.ReleasesDir)
        ? Directory.GetDirectories(S.ReleasesDir).Select(Path.GetFileName)
            .Where(v => S.IsPlainName(v) && !v.Any(char.IsWhiteSpace) && File.Exists(Path.Combine(S.ReleasesDir, v, "Pia.exe")))
            .Select(v => (Name: v!, Rank: SemVer.Parse(v!)))
            .Where(r => r.Rank is not null)
            .OrderByDescending(r => r.Rank!.Value, Comparer<(int[], string[])>.Create((a, b) => SemVer.Compare(a, b)))
            .Select(r => r.Name).FirstOrDefault()
        : null;
    if (newest is null) return Err(404, "No release is published", S.ReleasesDir);
    var exe = Path.Combine(S.ReleasesDir, newest, "Pia.exe");
    return Results.Json(new { version = newest, sha256 = S.Sha256Hex(exe), bytes = new FileInfo(exe).Length });
});

string? ReleaseExe(string version) =>
    S.IsPlainName(version) && File.Exists(Path.Combine(S.ReleasesDir, version, "Pia.exe")) ? Path.Combine(S.ReleasesDir, version, "Pia.exe") : null;

app.MapGet("releases/{version}/Pia.exe", (string version) =>
    ReleaseExe(version) is { } exe ? Results.File(exe, "application/octet-stream") : Err(404, "No such release", version));

app.MapGet("releases/{version}/Pia.exe.gz", (string version) =>
{
    if (ReleaseExe(version) is not { } exe) return Err(404, "No such release", version);
    var gz = new MemoryStream();
    using (var input = File.OpenRead(exe))
    using (var zip = new GZipStream(gz, CompressionLevel.Optimal, leaveOpen: true))
        input.CopyTo(zip);
    return Results.Bytes(gz.ToArray(), "application/gzip");
});

app.Run();
