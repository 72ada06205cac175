namespace PmsCollector.Core.Office;

/// <summary>Result of acting on a FileBlock family entry, for the run's reporting.</summary>
public enum LiftOutcome
{
    /// <summary>Already not blocking: no change made, nothing to undo.</summary>
    AlreadyOpen,

    /// <summary>Was blocking; now set to <see cref="FileBlockNames.DoNotBlock"/>.</summary>
    Lifted,

    /// <summary>
    /// Blocked, but the value is not under the user's own control (policy-managed or
    /// environment-inherited): refused, reported by name, never bypassed.
    /// </summary>
    PolicyManaged,

    /// <summary>
    /// The lift was attempted but the probe still finds the file blocked after every rung, which
    /// means the value written did not survive Office's own policy re-imposition on this
    /// machine, and the block therefore cannot be cleared for this profile on this machine.
    /// </summary>
    StillBlocked
}
