using System.Text.Json.Nodes;
using PmsCollector.Core.Gst;
using PmsCollector.Core.Recipes;
using PmsCollector.Core.Verify;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>MARG's GSTR-1/GSTR-3B JSON as the verifier picks it up and the reader checks it.</summary>
public sealed class GstTests : IDisposable
{
    /// <summary>
    /// A well-formed GSTIN. Changing only its last character makes it invalid, but lowercasing it
    /// still passes (see the theories below).
    /// </summary>
    private const string Gstin = "27AAPFU0939F1ZV";

    /// <summary>
    /// A July GSTR-1 that agrees with itself: B2C 500 taxable + 100 nil-rated, and its HSN (B2C)
    /// summary of 650 also counts the 50 of non-GST supply.
    /// </summary>
    private static string Gstr1(string fp = "072025", string gstin = Gstin) => $$"""
        {"gstin":"{{gstin}}","fp":"{{fp}}",
         "b2b":[{"ctin":"29AAACP7879D1Z0","inv":[{"inum":"S1","idt":"05-07-2025","val":1180,"pos":"29",
                 "itms":[{"num":1,"itm_det":{"rt":18,"txval":1000,"iamt":180,"camt":0,"samt":0,"csamt":0} }]}]}],
         "b2cs":[{"sply_ty":"INTRA","rt":12,"typ":"OE","pos":"27","txval":500,"camt":30,"samt":30,"iamt":0,"csamt":0}],
         "nil":{"inv":[{"sply_ty":"INTRAB2C","nil_amt":100,"expt_amt":0,"ngsup_amt":50}]},
         "hsn":{"hsn_b2b":[{"num":1,"hsn_sc":"3004","qty":10,"rt":18,"txval":1000,"iamt":180}],
                "hsn_b2c":[{"num":1,"hsn_sc":"3004","qty":5,"rt":12,"txval":500,"camt":30,"samt":30},
                           {"num":2,"hsn_sc":"3006","qty":2,"rt":0,"txval":150}]} }
        """;

    /// <summary>The GSTR-3B whose table 3.1(a) carries the GSTR-1's outward totals.</summary>
    private static string Gstr3b(string period = "072025") => $$"""
        {"gstin":"{{Gstin}}","ret_period":"{{period}}",
         "sup_details":{"osup_det":{"txval":1500,"iamt":180,"camt":30,"samt":30,"csamt":0} } }
        """;

    /// <summary>
    /// Each test gets its own root, because xUnit builds a new instance per test. Dispose removes
    /// the root, so tests never see each other's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gst-" + Guid.NewGuid().ToString("N"));
    private string Marg => Path.Combine(_root, "marg");
    private string Out => Path.Combine(_root, "out");
    /// <summary>
    /// Static, so it is fixed once, a minute before the class is first used. Every file a test
    /// writes afterwards is newer than it.
    /// </summary>
    private static readonly DateTime Since = DateTime.Now.AddMinutes(-1);

    public GstTests()
    {
        // MargWrites and the recipe's OutputDir both point at this folder, so it must exist before
        // any test writes.
        Directory.CreateDirectory(Path.Combine(Marg, "gstfiles"));
        Directory.CreateDirectory(Out);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The pickup looks for *.json under the MARG folder's gstfiles directory. It writes the return
    /// out as FileName plus OutputExtension, e.g. "gstr1.json".
    /// </summary>
    private static ReportRecipe Recipe(string yields) => new()
    {
        Key = yields, FileName = yields, Channel = "gst", OutputExtension = "json",
        Yields = [yields], OutputDir = "gstfiles", OutputGlob = "*.json",
    };

    private void MargWrites(string name, string json) => File.WriteAllText(Path.Combine(Marg, "gstfiles", name), json);

    [Fact]
    public void A_gstr1_is_collected_and_cross_checked_against_the_gstr3b_beside_it()
    {
        MargWrites("GSTR1_072025.json", Gstr1());
        // The counterpart return sits in the output folder. The pickup cross-checks against it
        // there, not in MARG's folder.
        File.WriteAllText(Path.Combine(Out, "gstr3b.json"), Gstr3b());

        var result = GstPickup.Collect(Recipe("gstr1"), Marg, Out, Since);

        Assert.True(result.Ok, result.Failure);
        Assert.Equal(new[] { Path.Combine(Out, "gstr1.json") }, result.Files);
        // The collected file is the export byte for byte.
        Assert.Equal(Gstr1(), File.ReadAllText(result.Files[0]));
        Assert.Equal(2, result.Rows); // one B2B invoice, one B2C bucket
        Assert.Equal("cross-checked against gstr3b.json", result.Note); // and no findings
    }

    [Fact]
    public void A_gstr3b_is_paired_with_the_gstr1_of_its_own_month()
    {
        MargWrites("GSTR3B_072025.json", Gstr3b());
        // This plain-named GSTR-1 is for June, so it must not be paired with the July 3B. The
        // month-suffixed July file must be used instead.
        File.WriteAllText(Path.Combine(Out, "gstr1.json"), Gstr1(fp: "062025"));
        File.WriteAllText(Path.Combine(Out, "gstr1-2025-07.json"), Gstr1());

        var result = GstPickup.Collect(Recipe("gstr3b"), Marg, Out, Since);

        Assert.True(result.Ok, result.Failure);
        // A GSTR-3B reports no row count.
        Assert.Null(result.Rows);
        Assert.Equal("cross-checked against gstr1-2025-07.json", result.Note);
    }

    [Fact]
    public void A_missing_company_gstin_is_refused_apart_from_a_bad_export()
    {
        // An empty GSTIN gets its own refusal status, kept apart from the failure of a malformed
        // export.
        MargWrites("GSTR1_072025.json", Gstr1(gstin: ""));
        File.WriteAllText(Path.Combine(Out, "gstr3b.json"), Gstr3b());

        var result = GstPickup.Collect(Recipe("gstr1"), Marg, Out, Since);

        Assert.False(result.Ok);
        Assert.Equal("requires-gstin", result.RefusalStatus);
        Assert.Contains("carries no GSTIN", result.Failure);
    }

    [Fact]
    public void A_period_loop_collects_every_exported_month_and_no_other()
    {
        var recipe = Recipe("gstr1");
        recipe.PeriodLoop = new PeriodLoopSpec();
        ReportPeriod june = new(new DateTime(2025, 6, 1), new DateTime(2025, 6, 30)), july = new(new DateTime(2025, 7, 1), new DateTime(2025, 7, 31));
        File.WriteAllText(Path.Combine(Out, "gstr3b.json"), Gstr3b());
        MargWrites("GSTR1_062025.json", Gstr1(fp: "062025"));

        // Only June was exported, so asking for June and July fails on the missing month.
        var missing = GstPickup.Collect(recipe, Marg, Out, Since, [june, july]);
        Assert.False(missing.Ok);
        Assert.Contains("no return came back for Jul 2025", missing.Failure);

        MargWrites("GSTR1_072025.json", Gstr1());
        // The reverse case: a July file appears that this run did not ask for, and that also
        // fails.
        var stray = GstPickup.Collect(recipe, Marg, Out, Since, [june]);
        Assert.Contains("MARG wrote a GSTR-1 for 072025, which this run did not export", stray.Failure);

        var result = GstPickup.Collect(recipe, Marg, Out, Since, [june, july]);

        Assert.True(result.Ok, result.Failure);
        Assert.Equal(new[] { Path.Combine(Out, "gstr1-2025-06.json"), Path.Combine(Out, "gstr1-2025-07.json") }, result.Files);
        // Two rows per month (one B2B invoice and one B2C bucket) over two months.
        Assert.Equal(4, result.Rows);
        // The 3B beside them is for 072025, so July is the month it cross-checks.
        Assert.Contains("Jul 2025 cross-checked against gstr3b.json", result.Note);
    }

    /// <summary>The good pair with one value replaced at a dotted path ("" replaces the whole file).</summary>
    private static string Edit(string json, string path, string value)
    {
        // An empty path swaps in the whole file, which lets a test feed unparseable or null JSON.
        if (path == "") return value;
        var root = JsonNode.Parse(json)!;
        var parts = path.Split('.');
        var node = root;
        foreach (var part in parts.Take(parts.Length - 1))
            node = int.TryParse(part, out var i) ? node[i]! : node[part]!;
        var last = parts[parts.Length - 1];
        // The value is parsed as JSON, so string values need their own quotes, and "null" sets the
        // property to a JSON null.
        var replacement = JsonNode.Parse(value);
        if (int.TryParse(last, out var at)) node[at] = replacement;
        else node[last] = replacement;
        return root.ToJsonString();
    }

    private static GstVerdict ReadEdited(string which, string path, string value) => which == "1"
        ? GstReturnReader.Read(Edit(Gstr1(), path, value), Gstr3b())
        : GstReturnReader.Read(Gstr1(), Edit(Gstr3b(), path, value));

    /// <summary>
    /// Each case changes one value of the good pair. For example, an HSN B2C txval of 200 makes the
    /// HSN summary 500 + 200 = 700 against 650 of B2C supply. A camt of 30.02 is 0.02 off the
    /// GSTR-1's 30.
    /// </summary>
    [Theory]
    [InlineData("1", "", "{\"gstin\":", GstDefect.Unreadable)]
    [InlineData("3b", "", "null", GstDefect.Unreadable)]
    [InlineData("3b", "gstin", "\"\"", GstDefect.GstinMissing)]
    [InlineData("1", "gstin", "\"27AAPFU0939F1ZX\"", GstDefect.GstinInvalid)]
    [InlineData("1", "b2cs.0.pos", "\" \"", GstDefect.PlaceOfSupplyMissing)]
    [InlineData("1", "fp", "\"132025\"", GstDefect.PeriodMalformed)]
    [InlineData("1", "hsn.hsn_b2c.1.txval", "200", GstDefect.ReturnsDisagree)]           // GSTR-1 against its own HSN summary
    [InlineData("3b", "ret_period", "\"082025\"", GstDefect.ReturnsDisagree)]            // different months
    [InlineData("3b", "sup_details.osup_det", "null", GstDefect.ReturnsDisagree)]        // no table 3.1(a)
    [InlineData("3b", "sup_details.osup_det.camt", "30.02", GstDefect.ReturnsDisagree)]  // beyond the 0.01 tolerance
    public void A_defect_the_portal_would_reject_fails_the_pair(string which, string path, string value, GstDefect defect)
    {
        var verdict = ReadEdited(which, path, value);

        Assert.False(verdict.Ok, verdict.Summarise());
        // The defect must be raised as fatal, not only listed.
        Assert.Contains(verdict.Findings, f => f.Defect == defect && f.IsFatal);
    }

    [Fact]
    public void A_b2c_hsn_total_with_no_b2c_supply_behind_it_disagrees_with_itself()
    {
        // With no B2C buckets and no nil-rated block, the 650 in the HSN B2C summary has nothing
        // behind it.
        var verdict = GstReturnReader.Read(Edit(Edit(Gstr1(), "b2cs", "[]"), "nil", "null"), Gstr3b());

        Assert.Contains(verdict.Findings, f => f.Defect == GstDefect.ReturnsDisagree && f.Message.Contains("disagrees with itself"));
    }

    /// <summary>
    /// A camt of 30.01 is exactly 0.01 off and passes. Advisory findings leave Ok true.
    /// </summary>
    [Theory]
    [InlineData("3b", "sup_details.osup_det.camt", "30.01", null)]                       // within tolerance
    [InlineData("1", "gstin", "\"27aapfu0939f1zv\"", null)]                              // a lowercase GSTIN checks out
    [InlineData("1", "hsn.hsn_b2b.0.hsn_sc", "\"\"", nameof(GstDefect.HsnCodeMissing))]
    [InlineData("1", "hsn.hsn_b2b.0", "{\"hsn_sc\":\"3004\",\"rt\":18,\"csamt\":4}", nameof(GstDefect.PhantomHsnRow))] // cess alone is still a placeholder
    public void An_advisory_or_tolerated_difference_leaves_the_pair_ok(string which, string path, string value, string? advisory)
    {
        var verdict = ReadEdited(which, path, value);

        Assert.True(verdict.Ok, verdict.Summarise());
        // The findings must be exactly the expected advisory and nothing else. A tolerated
        // difference must raise none at all.
        Assert.Equal(advisory is null ? [] : new[] { advisory }, verdict.Findings.Select(f => f.Defect.ToString()));
    }
}
