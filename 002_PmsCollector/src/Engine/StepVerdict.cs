namespace PmsCollector.Engine;

/// <summary>The outcome of one step.</summary>
public enum StepVerdict
{
    /// <summary>
    /// Numeric values are explicit; code that stores or compares them as integers depends on them.
    /// </summary>
    Continue = 0,
    NoData = 1,
    Fail = 2,
    PeriodEmpty = 3,
}
