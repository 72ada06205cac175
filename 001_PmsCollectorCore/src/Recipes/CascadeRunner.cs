using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// Executes one install's resolved burst — the zero-discretion answer to “my pc crashed ... DON'T
/// stop until you sent the files”. The catalog's back-stops, their order and their repetition were
/// already decided in code by <see cref="BurstPlanner"/>; this class only walks that plan. Two
/// passes in a fixed order, so the outcome cannot depend on how the install happens to be shaped:
/// <list type="number">
/// <item><see cref="SweepPass"/> — try every satisfier eligible on this install once, primaries and
/// back-stops in chain order. Retrying immediately buys nothing here: MARG answers the same window
/// with the same bytes and Tally re-shows the same dialog.</item>
/// <item><see cref="GrindPass"/> — only for datasets STILL unsettled, and only after the whole sweep,
/// re-try each eligible satisfier up to <see cref="GrindAttempts"/> times. This earns its cost
/// where a retry is informative and nothing else is: a transient MARG error, the Excel/Access
/// engine not being a registered piece until a first use registered it, a lock that fell free.</item>
/// </list>
/// Settling is shared — once any one recipe's own verifier has computed a dataset's files, that
/// dataset is done and every chain member that yields it is skipped.</summary>
public sealed class CascadeRunner
{
    /// <summary>Pass 1 — one attempt per satisfier.</summary>
    public const string SweepPass = "sweep";

    /// <summary>Pass 2 — repetition, reserved for datasets the sweep could not settle.</summary>
    public const string GrindPass = "grind";

    /// <summary>Synthetic stage of the ONE dataset record that carries the upload's own outcome.
    /// Deliberately not a catalog key: dataset keys are operator-facing identifiers and no PMS names
    /// a dataset this.</summary>
    public const string UploadStage = "upload";

    /// <summary>Synthetic stage of the ONE dataset settled when an install's PMS has no company to
    /// take a report — a fact about the install, not about a dataset.</summary>
    public const string NeedsCompanyStage = "needs-company";

    /// <summary>Synthetic stage of the ONE dataset settled when the report was collected but could
    /// not be SENT — every place it was tried failed, most often because the network refused or
    /// timed out. Without this stage a failed upload would read as the report being not collected,
    /// which is false: the bytes were on disk and readable.</summary>
    public const string SendFailedStage = "send-failed";

    /// <summary>Attempts in the sweep pass — one per satisfier.</summary>
    public const int SweepAttempts = 1;

    /// <summary>Attempts in the grind pass; every repetition is a re-run against the live PMS, so
    /// this is bounded and paid only by what the sweep could not settle.</summary>
    public const int GrindAttempts = 2;

    private readonly IRecipeExecutor _executor;
    private readonly Func<long> _elapsedMs;
    private readonly long _budgetMs;
    private readonly Action<string, string>? _phase;
    private readonly Action<string>? _detail;
    private readonly Action<HeartbeatPing>? _heartbeat;
    private readonly Func<ReportRecipe, RecipeRunResult, IReadOnlyDictionary<string, IReadOnlyList<string>>> _credit;

    public CascadeRunner(IRecipeExecutor executor, Func<long> elapsedMs, long budgetMs,
                         Action<string, string>? phase = null, Action<string>? detail = null,
                         Action<HeartbeatPing>? heartbeat = null,
                         Func<ReportRecipe, RecipeRunResult, IReadOnlyDictionary<string, IReadOnlyList<string>>>? credit = null)
    {
        _executor = executor;
        _elapsedMs = elapsedMs;
        _budgetMs = budgetMs;
        _phase = phase;
        _detail = detail;
        _heartbeat = heartbeat;
        _credit = credit ?? Verify.DatasetCredit.Credit;
    }

    /// <summary>Run the whole plan. The result's budget flag distinguishes “ran out of time mid-burst”
    /// from “every chain exhausted — provably not collectible from this machine”: <i>PMS still
    /// running</i> versus <i>nothing to send</i>.</summary>
    public CascadeResult Run(BurstPlan plan)
    {
        // One state per planned dataset, kept in plan order; the walk visits datasets in this
        // order, so a dataset's chain always runs before those of the datasets listed after it.
        var states = plan.Datasets.Select(d => new DatasetState(d)).ToList();
        // ToDictionary throws on a duplicate key, so the plan must name each dataset once. Apply
        // uses this map to credit every dataset a recipe yields, not just the one whose chain is
        // being walked.
        var byKey = states.ToDictionary(s => s.Key, StringComparer.Ordinal);
        // Shared across both passes: a recipe that gave a definitive answer or a requires- refusal
        // in the sweep is never run again in the grind.
        var refused = new HashSet<string>(StringComparer.Ordinal);
        var attemptsMade = 0;
        // Walk returns false only when the budget check stops it, so a negated result means time
        // ran out. The grind is then skipped, and Close reports the budget as the cause.
        var budgetHit = !Walk(plan, SweepPass, SweepAttempts, states, byKey, refused, ref attemptsMade);
        if (!budgetHit && states.Any(s => !s.Settled))
        {
            _phase?.Invoke("burst", "Trying other ways for what is still missing…");
            budgetHit = !Walk(plan, GrindPass, GrindAttempts, states, byKey, refused, ref attemptsMade);
        }
        return Close(plan, states, attemptsMade, budgetHit);
    }

    private bool Walk(BurstPlan plan, string pass, int attempts,
                      List<DatasetState> states, Dictionary<string, DatasetState> byKey,
                      HashSet<string> refused, ref int attemptsMade)
    {
        // Per pass, not per run: the grind pass tries what the sweep refused too — a transient
        // failure and a lock that fell free are exactly what it exists to retry.
        var runThisPass = new HashSet<string>(StringComparer.Ordinal);
        foreach (var state in states)
            foreach (var member in state.Chain)
            {
                // Apply can settle this dataset through a sibling's recipe, so the check repeats
                // before every member, not once per dataset.
                if (state.Settled) break;                       // some chain member already satisfied it
                if (!member.Eligible)
                {
                    // The refusal belongs to the operator, not to the retry queue — every install
                    // has one, so it is said only to the detail file, and only on the sweep.
                    if (pass == SweepPass)
                    {
                        state.Witness(member, pass, 0, member.VerdictStatus, member.Reason);
                        _detail?.Invoke($"[cascade:{pass}] {state.Key} → {member.Key} {member.VerdictStatus} — {member.Reason}");
                    }
                    continue;
                }
                // Checked after eligibility, so an ineligible member is still witnessed on the
                // sweep even if its key was refused earlier.
                if (refused.Contains(member.Key)) continue;     // answered for good by a satisfier
                // A recipe that yields several datasets can sit in several chains. Without this
                // check it would run again for each dataset that lists it within the same pass.
                if (runThisPass.Contains(member.Key)) continue; // one physical run per pass, shared
                // Checked only before a run, never during one, so a single run that starts just
                // under the budget can overshoot it by its own duration.
                if (_elapsedMs() >= _budgetMs) return false;

                // Which dataset this pass is BEFORE asking which recipe — otherwise the screen
                // advances with the recipe rotation: five consecutive hands reaching for Excel would
                // read as five consecutive datasets.
                _phase?.Invoke("burst", FieldPhrases.InProgress(state.Label,
                    retrying: state.Attempts.Any(a => a.Attempt > 0)));
                _detail?.Invoke($"[cascade:{pass}] {state.Key} → {member.Key} ({member.Channel}), up to {attempts} attempt(s)");
                // Sent before and after each run so the reports table and outcomes are current
                // both while the PMS is busy and once it has answered.
                _heartbeat?.Invoke(new HeartbeatPing(pass, state.Key, Reports(plan, states), states.Select(s => s.Outcome()).ToList()));
                var result = _executor.Run(member.Recipe, attempts);
                // Counts at least one even when the executor reports zero attempts, so the "budget
                // exhausted after N attempt(s)" total never hides a run that happened.
                attemptsMade += Math.Max(1, result.AttemptsMade);
                // Added after the run, so a run that throws is never marked and a later member
                // with the same key would try it again.
                runThisPass.Add(member.Key);
                Apply(member, result, pass, byKey, refused);
                _heartbeat?.Invoke(new HeartbeatPing(pass, state.Key, Reports(plan, states), states.Select(s => s.Outcome()).ToList()));
            }
        return true;
    }

    private void Apply(PlannedMember member, RecipeRunResult result, string pass,
                       Dictionary<string, DatasetState> byKey, HashSet<string> refused)
    {
        var recipe = member.Recipe;
        var credited = result.Status == ReportStatus.Ok
            ? _credit(recipe, result)
            : new Dictionary<string, IReadOnlyList<string>>();
        // With more than one yield, the run's single row count cannot be attributed to any one
        // dataset, so rows are stored as null.
        var multi = recipe.Yields.Count > 1;
        // Refusal is recorded before the per-dataset loop, so it covers every dataset this recipe
        // yields, including ones it could not settle.
        if (result.Definitive || ReportStatus.IsRecognizedRefusal(result.Status)) refused.Add(recipe.Key);

        foreach (var yielded in recipe.Yields)
        {
            // Yields outside this plan are ignored. A dataset that is already settled keeps its
            // first satisfier, so a later success never overwrites it.
            if (!byKey.TryGetValue(yielded, out var state) || state.Settled) continue;
            // Only files the verifier credited count. An Ok status with no credited files for this
            // dataset falls through to the failure branch.
            if (credited.TryGetValue(yielded, out var files) && files.Count > 0)
            {
                state.Witness(member, pass, result.AttemptsMade, ReportStatus.Ok, result.Message, result.DurationMs);
                state.Satisfy(recipe, files, multi ? null : result.Rows);
                _detail?.Invoke($"[cascade:{pass}] {yielded} ← {recipe.Key} ok, {files.Count} file(s){(!multi && result.Rows is { } rows ? $", {rows} rows" : "")}" +
                                (string.IsNullOrEmpty(result.Message) ? "" : " — " + result.Message));
                // Said NOW, not at the end of the run: a collector sitting on a stale banner for
                // the whole burst is exactly how a person ends up closing a dialog the machine is
                // still reading.
                _phase?.Invoke("burst", FieldPhrases.Line(state.Outcome()));
            }
            else if (result.Status == ReportStatus.NoData && !multi)
            {
                // PMS answered; it just has nothing for this dataset. Settled — no back-stop can
                // produce data that does not exist in the books.
                state.Witness(member, pass, result.AttemptsMade, ReportStatus.NoData, result.Message, result.DurationMs);
                // Only a single-yield recipe can settle as no-data. A whole-export no-data says
                // nothing certain about each individual yielded dataset.
                state.Settle(ReportStatus.NoData, recipe, result.Message);
                _detail?.Invoke($"[cascade:{pass}] {yielded} ← {recipe.Key} no-data — {result.Message}");
                _phase?.Invoke("burst", FieldPhrases.Line(state.Outcome()));
            }
            else
            {
                // ok-but-unverifiable, or a refusal on a multi-dataset recipe: this member cannot
                // settle the dataset, but it may have settled its siblings — the next member runs.
                var status = result.Status is ReportStatus.Ok or ReportStatus.NoData ? ReportStatus.Failed : result.Status;
                // Ok and NoData are turned into Failed here because neither settled this dataset,
                // and keeping them would misread as success in the trail.
                var message = result.Status switch
                {
                    ReportStatus.Ok => "the run produced no verified file for '" + yielded + "'",
                    ReportStatus.NoData => "MARG answered no-data for the whole export; '" + yielded + "' cannot be settled from that answer",
                    _ => result.Message,
                };
                state.Witness(member, pass, result.AttemptsMade, status, message, result.DurationMs);
                _detail?.Invoke($"[cascade:{pass}] {yielded} ← {recipe.Key} {status} — {message}");
            }
        }
    }

    private CascadeResult Close(BurstPlan plan, List<DatasetState> states, int attemptsMade, bool budgetHit)
    {
        // Everything still open when the plan stops is, by definition, what this machine could not
        // produce — the plan is total over the catalog.
        foreach (var state in states.Where(s => !s.Settled))
        {
            var trail = FieldPhrases.Summarise(state.Attempts);
            // Example: budget hit after 7 runs gives "budget exhausted after 7 attempt(s) —
            // <trail>". Without the budget, the trail alone is the message.
            var message = budgetHit ? $"budget exhausted after {attemptsMade} attempt(s) — {trail}" : trail;
            state.Settle(ReportStatus.Exhausted, null, message);
            _detail?.Invoke("[cascade] " + state.Key + " exhausted — " + message);
        }
        var outcomes = states.Select(s => s.Outcome()).ToList();
        // Only Ok datasets contribute files. Distinct ignores case because the same file may be
        // credited to several datasets by one multi-yield recipe.
        var files = states.Where(s => s.Status == ReportStatus.Ok).SelectMany(s => s.Files)
                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _phase?.Invoke("burst", FieldPhrases.Compose(outcomes));
        return new CascadeResult(outcomes, Reports(plan, states), files, attemptsMade, budgetHit);
    }

    /// <summary>One row per recipe in the install's registry — including the ones that never ran.
    /// The table of which back-stops were actually used is operator truth, and a missing row would
    /// read as a report failure instead of the structural absence it is.</summary>
    private static List<ReportOutcome> Reports(BurstPlan plan, List<DatasetState> states)
    {
        var rows = new List<ReportOutcome>(plan.Registry.Count);
        foreach (var recipe in plan.Registry)
        {
            // A recipe runs at most once per pass, so its results are the witnesses it left.
            var hits = states.SelectMany(s => s.Attempts.Select(a => (State: s, Witness: a)))
                             .Where(x => x.Witness.RecipeKey == recipe.Key).ToList();
            if (hits.Count == 0)
            {
                // Not eligible on this install (or its own satisfier was committed at plan time):
                // say where the outcome comes from rather than leaving the row empty.
                var host = plan.Datasets.FirstOrDefault(d => d.Chain.Any(m => m.Key == recipe.Key));
                // First, not FirstOrDefault, is enough here: host comes from plan.Datasets, and
                // every dataset has a state.
                var hostState = host == null ? null : states.First(s => s.Key == host.Key);
                // "not needed" is claimed only when the host dataset ended Ok. Otherwise the row
                // reads "not reached".
                rows.Add(new ReportOutcome(recipe.Key, ReportStatus.Skipped, null, null,
                    hostState?.RecipeKey is { } by && hostState.Status == ReportStatus.Ok
                        ? "not needed — '" + host!.Key + "' was already collected via " + by
                        : "not reached"));
                continue;
            }
            // The grind adds 1000, so any grind witness outranks every sweep witness. This assumes
            // the attempt count stays below 1000.
            var latest = hits.Max(x => Rank(x.Witness));
            var inLatest = hits.Where(x => Rank(x.Witness) == latest).ToList();
            // Among same-rank witnesses an Ok wins. The Witness of a default tuple is null, so ??
            // falls back to the first.
            var winner = inLatest.FirstOrDefault(x => x.Witness.Status == ReportStatus.Ok).Witness
                         ?? inLatest[0].Witness;
            // Rows come from the dataset state, not the witness, so a multi-yield satisfier shows
            // null here.
            var okRows = inLatest.FirstOrDefault(x => x.Witness.Status == ReportStatus.Ok).State?.Rows;
            rows.Add(new ReportOutcome(recipe.Key, winner.Status, okRows, winner.DurationMs, winner.Message));
        }
        return rows;
    }

    /// <summary>
    /// Example: sweep attempt 1 ranks 1 and grind attempt 2 ranks 1002.
    /// </summary>
    private static int Rank(AttemptWitness w) => (w.Pass == GrindPass ? 1000 : 0) + w.Attempt;

    private sealed class DatasetState
    {
        public DatasetState(PlannedDataset plan) { Plan = plan; }
        private PlannedDataset Plan { get; }
        public string Key => Plan.Key;
        public string Label => Plan.Label;
        public IReadOnlyList<PlannedMember> Chain => Plan.Chain;
        public string? Status { get; private set; }
        public string? Channel { get; private set; }
        public string? RecipeKey { get; private set; }
        public int? Rows { get; private set; }
        public string? Message { get; private set; }
        public List<string> Files { get; } = new();
        public List<AttemptWitness> Attempts { get; } = new();
        /// <summary>
        /// Settled means any status at all, including NoData, refusal-free failure endings and
        /// Exhausted, not only Ok.
        /// </summary>
        public bool Settled => Status != null;

        public void Witness(PlannedMember member, string pass, int attempt, string status, string message, long durationMs = 0)
            => Attempts.Add(new AttemptWitness(member.Key, member.Channel, pass, attempt, status, message, durationMs));

        public void Satisfy(ReportRecipe recipe, IReadOnlyList<string> files, int? rows)
        {
            Status = ReportStatus.Ok;
            Channel = recipe.Channel;
            RecipeKey = recipe.Key;
            Rows = rows;
            // Files are appended, not replaced. This is safe because Satisfy is only called on an
            // unsettled state.
            Files.AddRange(files);
        }

        public void Settle(string status, ReportRecipe? recipe, string? message)
        {
            Status = status;
            Channel = recipe?.Channel;
            RecipeKey = recipe?.Key;
            Message = message;
        }

        public DatasetOutcome Outcome() => new(
            Key, Label, Status ?? "collecting",       // unsettled = still being collected
            Channel, RecipeKey, Rows,
            Files.Select(FileNameOf).ToList(),
            Attempts.ToList(), Message);

        private static string FileNameOf(string path)
        {
            // Handles both separators, so Windows and forward-slash paths both reduce to the bare
            // file name.
            var cut = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return cut < 0 ? path : path[(cut + 1)..];
        }
    }
}
