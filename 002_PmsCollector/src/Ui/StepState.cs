namespace PmsCollector.Ui;

/// <summary>Lifecycle state of a step.</summary>
internal enum StepState
{
    /// <summary>
    /// A step starts here until it becomes the current one.
    /// </summary>
    Pending,
    Active,
    Done,
    Failed,
}
