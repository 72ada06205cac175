/*
 * Checks a pair of GST return exports before filing and collects everything wrong with them into
 * one list of findings. Read parses both JSON texts and passes the same findings list through
 * every step. It checks each return that parsed on its own, then reconciles outward totals only
 * when both parsed. A file that is blank is skipped without a finding, while unreadable JSON
 * becomes an Unreadable finding. GSTIN validity rests on a mod-36 check character computed by
 * ChecksumOf.
 */
using System.Text.Json;

namespace PmsCollector.Core.Gst;

/// <summary>
/// Reads the two monthly GST files MARG produces — GSTR-1 and GSTR-3B — and says what a filer
/// would otherwise learn only from the GST portal rejecting them: a missing or mistyped GSTIN,
/// a malformed filing period, B2C rows without a place of supply, HSN rows without a code, and
/// outward totals on which the two returns disagree.
/// </summary>
public static class GstReturnReader
{
    /// <summary>Two amounts within this much of each other are taken to agree.</summary>
    public const decimal Tolerance = 0.01m;

    /// <summary>
    /// A character's index here is its value, 0–35, in the checksum. Anything outside digits and
    /// upper-case letters is rejected.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Web defaults match property names case-insensitively, so "gstin" binds to Gstin. Snake-case
    /// names such as hsn_sc still need JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static GstVerdict Read(string gstr1Json, string gstr3bJson)
    {
        var findings = new List<GstFinding>();
        // Both returns are parsed before any check runs, so one unreadable file does not stop the
        // other from being examined.
        var outward = Parse<Gstr1>(gstr1Json, GstReturn.Gstr1, findings);
        var summary = Parse<Gstr3b>(gstr3bJson, GstReturn.Gstr3b, findings);

        if (outward is not null)
            CheckOutward(outward, findings);
        if (summary is not null)
            CheckSummary(summary, findings);
        if (outward is not null && summary is not null)
            Reconcile(outward, summary, findings);

        // Either parsed return may be null here; the verdict carries them alongside every finding
        // gathered.
        return new GstVerdict(outward, summary, findings);
    }

    private static T? Parse<T>(string json, GstReturn of, List<GstFinding> findings) where T : class
    {
        // Blank input yields null with no finding, so Read silently skips that return's checks and
        // the reconciliation.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<T>(json, Json);
            // Deserialize yields null for the JSON literal null, which is reported rather than
            // treated as an empty return.
            if (parsed is null)
                findings.Add(new GstFinding(GstDefect.Unreadable, Label(of) + " parsed to nothing.", of));
            return parsed;
        }
        catch (JsonException e)
        {
            findings.Add(new GstFinding(GstDefect.Unreadable, Label(of) + " is not readable JSON — " + e.Message, of));
            return null;
        }
    }

    /// <summary>
    /// Every value other than Gstr1 is labelled GSTR-3B.
    /// </summary>
    private static string Label(GstReturn of) => of == GstReturn.Gstr1 ? "GSTR-1" : "GSTR-3B";

    private static void CheckOutward(Gstr1 g, List<GstFinding> findings)
    {
        CheckGstin(g.Gstin, GstReturn.Gstr1, findings);
        CheckPeriod(g.Fp, GstReturn.Gstr1, findings);

        // A JSON null overrides the property initializer, so each collection is guarded with an
        // empty fallback.
        foreach (var bucket in g.B2cs ?? Array.Empty<Gstr1B2cs>())
        {
            if (string.IsNullOrWhiteSpace(bucket.Pos))
                findings.Add(new GstFinding(GstDefect.PlaceOfSupplyMissing,
                    $"A B2C bucket at {bucket.Rt}% has no place of supply. " +
                    "Set the company's own state on its MARG company master, then regenerate.",
                    GstReturn.Gstr1));
        }

        // Pairing a label with each HSN list lets one loop report both sections; a missing Hsn
        // object gives null lists, treated as empty.
        foreach (var (section, lines) in new[] { ("HSN (B2B)", g.Hsn?.HsnB2b), ("HSN (B2C)", g.Hsn?.HsnB2c) })
        {
            foreach (var line in lines ?? Array.Empty<HsnLine>())
            {
                // Phantom is tested first, so a placeholder row with a blank code gets one
                // PhantomHsnRow finding, not also HsnCodeMissing.
                if (line.IsPhantom)
                {
                    findings.Add(new GstFinding(GstDefect.PhantomHsnRow,
                        section + " lists " + line.HsnSc + " with no quantity, value or tax behind it — " +
                        "MARG emits a placeholder row for a section with no invoices. Do not count it as a product.",
                        GstReturn.Gstr1));
                }
                else if (string.IsNullOrWhiteSpace(line.HsnSc))
                {
                    findings.Add(new GstFinding(GstDefect.HsnCodeMissing,
                        $"{section} reports {line.Txval:0.00} of supply at {line.Rt:0.##}% (qty {line.Qty:0.##}) with no HSN code. " +
                        "MARG's NoHSN panel lists the bills behind it and says to re-save them. " +
                        "Until they are, the GST portal refuses this row. The amounts are sound.",
                        GstReturn.Gstr1));
                }
            }
        }

        // The B2C side counts taxable buckets plus nil-rated and exempt amounts from nil lines
        // flagged as B2C. Non-GST supplies are held apart. The HSN side excludes phantom rows.
        decimal taxable = (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Txval);
        var nilB2c = (g.Nil?.Inv ?? Array.Empty<NilLine>()).Where(n => n.IsB2c).ToList();
        decimal nilExempt = nilB2c.Sum(n => n.NilAmt + n.ExptAmt);
        decimal nonGst = nilB2c.Sum(n => n.NgsupAmt);
        decimal b2cTotal = taxable + nilExempt;
        decimal hsnTotal = (g.Hsn?.HsnB2c ?? Array.Empty<HsnLine>()).Where(h => !h.IsPhantom).Sum(h => h.Txval);

        // The HSN total may match with or without non-GST supplies. With taxable 1000, nil 200 and
        // non-GST 50, b2cTotal is 1200. An HSN total of 1250 agrees and 1100 matches neither. A
        // file with no B2C or HSN amounts is not checked.
        if ((b2cTotal + nonGst > 0 || hsnTotal != 0) && !Agrees(hsnTotal, b2cTotal) && !Agrees(hsnTotal, b2cTotal + nonGst))
        {
            findings.Add(new GstFinding(GstDefect.ReturnsDisagree,
                $"GSTR-1's B2C supplies total {b2cTotal:0.00} ({taxable:0.00} taxable + {nilExempt:0.00} nil-rated/exempt" +
                (nonGst > 0 ? $", {nonGst:0.00} non-GST besides" : "") +
                $") but its own HSN summary totals {hsnTotal:0.00}. The file disagrees with itself.",
                GstReturn.Gstr1));
        }
    }

    /// <summary>
    /// The bound is inclusive: amounts 0.01 apart agree, 0.02 apart do not.
    /// </summary>
    private static bool Agrees(decimal a, decimal b) => Math.Abs(a - b) <= Tolerance;

    private static void CheckSummary(Gstr3b g, List<GstFinding> findings)
    {
        CheckGstin(g.Gstin, GstReturn.Gstr3b, findings);
        CheckPeriod(g.RetPeriod, GstReturn.Gstr3b, findings);
    }

    private static void Reconcile(Gstr1 outward, Gstr3b summary, List<GstFinding> findings)
    {
        // Comparison is ordinal on the raw strings, so "072025" and "72025" count as different
        // periods. On a mismatch no amounts are compared.
        if (!PeriodsMatch(outward.Fp, summary.RetPeriod))
        {
            findings.Add(new GstFinding(GstDefect.ReturnsDisagree,
                $"GSTR-1 covers {outward.Fp} and GSTR-3B covers {summary.RetPeriod} — " +
                "these are different months and cannot be checked against each other.",
                null));
            return;
        }

        var fromOutward = outward.OutwardTaxable();
        var fromSummary = summary.SupDetails?.OsupDet;
        // Reached when either SupDetails or its OsupDet is absent; nothing can be reconciled then.
        if (fromSummary is null)
        {
            findings.Add(new GstFinding(GstDefect.ReturnsDisagree,
                "GSTR-3B has no outward-supply section (3.1a).", GstReturn.Gstr3b));
            return;
        }

        // Each tax head is compared separately, giving one finding per head that disagrees. Cess
        // is summed by OutwardTaxable but not compared.
        Compare("taxable value", fromOutward.Txval, fromSummary.Txval, findings);
        Compare("central tax", fromOutward.Camt, fromSummary.Camt, findings);
        Compare("state tax", fromOutward.Samt, fromSummary.Samt, findings);
        Compare("integrated tax", fromOutward.Iamt, fromSummary.Iamt, findings);
    }

    private static void Compare(string what, decimal fromGstr1, decimal fromGstr3b, List<GstFinding> findings)
    {
        if (Agrees(fromGstr1, fromGstr3b))
            return;

        findings.Add(new GstFinding(GstDefect.ReturnsDisagree,
            $"The two returns disagree on {what}: GSTR-1 says {fromGstr1:0.00}, GSTR-3B says {fromGstr3b:0.00}. " +
            "One of the two exports is incomplete.",
            null));
    }

    private static void CheckGstin(string gstin, GstReturn of, List<GstFinding> findings)
    {
        string label = Label(of);
        // A missing GSTIN ends the check here, so no checksum finding is added on top.
        if (string.IsNullOrWhiteSpace(gstin))
        {
            findings.Add(new GstFinding(GstDefect.GstinMissing,
                label + " carries no GSTIN. This shop's MARG company master has no GSTIN set, so the file MARG produced cannot be filed. " +
                "Set it in MARG (company list → F3 → COMPANY ALTERATION → GSTIN) and export again.",
                of));
            return;
        }

        if (!IsValidGstin(gstin))
        {
            // A suggested check character is shown only when the GSTIN is 15 long and its first 14
            // characters are valid (case-insensitively). Otherwise no checksum can be derived and
            // '?' is shown.
            char expected = gstin.Length != 15 || !gstin.Substring(0, 14).All(c => Alphabet.Contains(char.ToUpperInvariant(c)))
                ? '?'
                : ChecksumOf(gstin.Substring(0, 14).ToUpperInvariant());
            findings.Add(new GstFinding(GstDefect.GstinInvalid,
                $"{label}'s GSTIN '{gstin}' fails its checksum — its last character should be '{expected}'. " +
                "The GSTIN in this shop's MARG company master is mistyped, so the file MARG produced cannot be filed. " +
                "Correct it in MARG (company list → F3 → COMPANY ALTERATION → GSTIN) and export again.",
                of));
        }
    }

    private static void CheckPeriod(string period, GstReturn of, List<GstFinding> findings)
    {
        // The first two digits must be a month 01–12; the year digits are not range-checked.
        // "072025" passes, "132025" and "07-2025" fail.
        if (period.Length == 6
            && period.All(char.IsDigit)
            && int.TryParse(period.Substring(0, 2), out int month)
            && month >= 1 && month <= 12)
            return;

        findings.Add(new GstFinding(GstDefect.PeriodMalformed,
            Label(of) + "'s filing period '" + period + "' is not MMyyyy.", of));
    }

    private static bool PeriodsMatch(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

    public static bool IsValidGstin(string gstin)
    {
        // Lower-case input is accepted because characters are checked and compared after
        // ToUpperInvariant.
        if (gstin.Length != 15)
            return false;

        string upper = gstin.ToUpperInvariant();
        if (upper.Any(c => !Alphabet.Contains(c)))
            return false;

        return ChecksumOf(upper.Substring(0, 14)) == upper[14];
    }

    public static char ChecksumOf(string first14)
    {
        // ChecksumOf expects exactly upper-case alphabet characters; callers upper-case first.
        int sum = 0;
        int factor = 2;
        // Walking from the rightmost character, values are weighted alternately 2 and 1, starting
        // with 2.
        for (int i = first14.Length - 1; i >= 0; i--)
        {
            int product = Alphabet.IndexOf(first14[i]) * factor;
            // Each product adds its base-36 quotient and remainder. 'Z' (35) times 2 is 70, adding
            // 1 + 34 = 35.
            sum += product / 36 + product % 36;
            factor = factor == 2 ? 1 : 2;
        }
        // The check character brings the sum to a multiple of 36. A sum of 100 gives 100 % 36 = 28
        // and 36 − 28 = 8, so '8'. A sum of 72 gives '0' through the outer modulo.
        return Alphabet[(36 - sum % 36) % 36];
    }
}

/// <summary>
/// Derives GSTR-1's outward totals in the shape GSTR-3B's outward-supply section uses, so the two
/// can be compared field by field.
/// </summary>
public static class Gstr1Extensions
{
    /// <summary>
    /// Sums taxable value and each tax over the B2B item details and the B2C buckets, cess included.
    /// </summary>
    public static TaxBucket OutwardTaxable(this Gstr1 g)
    {
        // B2B parties are flattened to invoices, then to item lines, then to their details. Null
        // collections and null details are skipped.
        var items = (g.B2b ?? Array.Empty<Gstr1B2b>())
            .SelectMany(p => p.Inv ?? Array.Empty<Gstr1B2bInvoice>())
            .SelectMany(i => i.Itms ?? Array.Empty<Gstr1ItemLine>())
            .Select(l => l.ItemDetail)
            .Where(d => d is not null)
            .Select(d => d!);

        // items is lazy and is re-enumerated for each of the five sums; each sum then adds the
        // matching B2C bucket total.
        return new TaxBucket
        {
            Txval = items.Sum(d => d.Txval) + (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Txval),
            Camt = items.Sum(d => d.Camt) + (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Camt),
            Samt = items.Sum(d => d.Samt) + (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Samt),
            Iamt = items.Sum(d => d.Iamt) + (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Iamt),
            Csamt = items.Sum(d => d.Csamt) + (g.B2cs ?? Array.Empty<Gstr1B2cs>()).Sum(b => b.Csamt),
        };
    }
}
