using System;

namespace PmsCollector.Editions;

/// <summary>
/// Names which edition an assembly was built as. An assembly without it is read as a dev build.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class CollectorEditionAttribute : Attribute
{
    /// <summary>
    /// The name is compared later without regard to case, so "field" and "FIELD" also mark the
    /// field edition.
    /// </summary>
    public CollectorEditionAttribute(string name) => Name = name;

    /// <summary><c>Field</c> marks the field edition; anything else is dev.</summary>
    public string Name { get; }
}
