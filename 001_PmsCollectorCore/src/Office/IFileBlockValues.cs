namespace PmsCollector.Core.Office;

/// <summary>
/// Where FileBlock values live: kept this narrow so <see cref="ExcelFileBlockLease"/> can be proven
/// against an in-memory implementation rather than a real registry hive, and so there is exactly
/// one place where the real value's HKCU path and USER scope ever live.
/// </summary>
public interface IFileBlockValues
{
    /// <summary>
    /// null when the value is absent, which is distinct from present-but-zero: a FileBlock value
    /// of 0 (do not block) is not the same finding as no FileBlock policy at all.
    /// </summary>
    int? Get(string name);

    /// <summary>
    /// Overwrites any existing value of that name; callers check IsPolicyManaged first, since a
    /// policy key may re-impose its own value.
    /// </summary>
    void Set(string name, int value);

    /// <summary>Deleting a value that is already absent is not an error.</summary>
    void Delete(string name);

    /// <summary>
    /// Whether the key backing these values is ordered by a policy source rather than the user,
    /// which is the "GPO governs internet-sourced media" decision criterion's own finding:
    /// <see cref="ExcelFileBlockLease"/> reports this rather than deciding anything itself.
    /// </summary>
    bool IsPolicyManaged(string name);
}
