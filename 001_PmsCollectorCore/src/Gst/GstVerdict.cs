namespace PmsCollector.Core.Gst;

public sealed record GstFinding(GstDefect Defect, string Message, GstReturn? Of)
{
    /// <summary>
    /// Every defect except PhantomHsnRow and HsnCodeMissing is fatal; those two are advisory and do
    /// not affect Ok.
    /// </summary>
    public bool IsFatal
    {
        get
        {
            return this.Defect != GstDefect.PhantomHsnRow && this.Defect != GstDefect.HsnCodeMissing;
        }
    }
    public override string ToString()
    {
        return $"{this.Defect}: {this.Message}";
    }
}
public sealed record GstVerdict(Gstr1 Outward, Gstr3b Summary, IReadOnlyList<GstFinding> Findings)
{
    public bool Ok
    {
        get
        {
            return !this.Findings.Any(f => f.IsFatal);
        }
    }
    /// <summary>
    /// True only when a GSTIN defect (GstinMissing or GstinInvalid) is present and no other fatal
    /// finding is, so the missing tax number is the sole blocker.
    /// </summary>
    public bool NeedsCompanyGstin
    {
        get
        {
            if (this.Findings.Any(f => IsGstinDefect(f.Defect)))
            {
                return !this.Findings.Any(f => f.IsFatal && !IsGstinDefect(f.Defect));
            }
            return false;
        }
    }
    private static bool IsGstinDefect(GstDefect defect)
    {
        return defect == GstDefect.GstinMissing || defect == GstDefect.GstinInvalid;
    }
    public string Summarise()
    {
        if (this.Findings.Count != 0)
        {
            // Every finding's message is listed, advisory ones too, so the text can name
            // problems even when Ok is true.
            return string.Join(" · ", this.Findings.Select(f => f.Message));
        }
        return "GST returns read and reconciled.";
    }
    public GstVerdict For(GstReturn which)
    {
        // Findings with no return set apply to both returns and are kept; the copy keeps both
        // returns and filters only the findings.
        return this with { Findings = this.Findings.Where(f => !f.Of.HasValue || f.Of.Value == which).ToList() };
    }
}
