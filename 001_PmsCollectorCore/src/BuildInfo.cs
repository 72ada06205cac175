using System.Reflection;

namespace PmsCollector.Core;

/// <summary>The running build's version, as the updater ranks it and every report names it.</summary>
public static class BuildInfo
{
    /// <summary>
    /// SemVer text of the program that is running (the core library's when there is no entry
    /// assembly, as under a test host). The SDK appends <c>+commit</c> metadata; it is cut off.
    /// </summary>
    public static string Version { get; } = Read();

    private static string Read()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = text.IndexOf('+');
        return plus < 0 ? text : text[..plus];
    }
}
