using System;
using System.Reflection;
using PmsCollector.Core.Recipes;

namespace PmsCollector.Editions;

/// <summary>Which shape of this program is running.</summary>
public enum EditionKind
{
    /// <summary>
    /// The default: an assembly with no edition attribute, or one naming anything other than Field.
    /// </summary>
    Dev,
    Field,
}

/// <summary>
/// Which edition this assembly was built as. Read once, because the answer decides which
/// <see cref="IRecipeSource"/> the loader is constructed with.
/// </summary>
/// <remarks>
/// Reads <see cref="CollectorEditionAttribute"/>, and is <see langword="false"/> for <see cref="IsField"/> everywhere that
/// attribute is absent.
/// </remarks>
public static class Edition
{
    /// <summary>
    /// Computed once at type initialisation; changing the attribute means rebuilding, not
    /// restarting.
    /// </summary>
    public static EditionKind Current { get; } = Detect();

    public static bool IsField => Current == EditionKind.Field;

    private static EditionKind Detect()
    {
        // Only this assembly's attribute counts, not the entry assembly's.
        var tag = typeof(Edition).Assembly.GetCustomAttribute<CollectorEditionAttribute>()?.Name;
        return string.Equals(tag, "Field", StringComparison.OrdinalIgnoreCase) ? EditionKind.Field : EditionKind.Dev;
    }

    /// <summary>
    /// The recipe source for the running edition.
    /// </summary>
    /// <remarks>
    /// <paramref name="diskDirectory"/> is what a dev build reads and is ignored on a field one, which reads the recipes
    /// embedded in this assembly.
    /// </remarks>
    public static IRecipeSource CreateRecipeSource(string diskDirectory)
        => IsField
            ? new EmbeddedRecipeSource(typeof(Edition).Assembly)
            : new DiskRecipeSource(diskDirectory);
}
