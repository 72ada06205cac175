using System;

namespace PmsCollector.Interop;

/// <summary>
/// MARG stopped being the foreground window during export-macro replay.
/// </summary>
public sealed class ForegroundLostException : Exception
{
    /// <summary>
    /// Its message is worded for the user.
    /// </summary>
    public ForegroundLostException(string message) : base(message) { }
}
