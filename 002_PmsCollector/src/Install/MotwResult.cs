namespace PmsCollector.Install;

/// <summary>What became of a file's mark of the web.</summary>
public enum MotwResult
{
    /// <summary>
    /// Explicit values keep the results stable if members are reordered.
    /// </summary>
    Stripped = 0,
    AlreadyClean = 1,
    Failed = 2,
}
