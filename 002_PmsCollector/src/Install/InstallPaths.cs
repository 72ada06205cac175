using PmsCollector.Core;
using PmsCollector.Core.Install;

namespace PmsCollector.Install;

/// <summary>
/// Where the field edition lives on this PC. A per-user install: everything is under the user's
/// own profile, so neither installing, updating nor uninstalling needs administrator rights.
/// </summary>
internal static class InstallPaths
{
    /// <summary>The install folder, the same place per-user installers of other programs use.</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Obtafen");

    /// <summary>The one exe the shortcut, the Run value and the updater all point at.</summary>
    public static string CanonicalExe => Path.Combine(Root, UpdatePlanner.ExeName);

    /// <summary>
    /// The previous build while a swap is under way. Not named *.exe, so a copy left behind is not
    /// something to start by mistake.
    /// </summary>
    public static string PreviousExe => CanonicalExe + ".previous";

    /// <summary>Where a download is written and checked before it moves in.</summary>
    public static string Staging => Path.Combine(CollectorPaths.Root, "staging");

    /// <summary>One line per step of every background update.</summary>
    public static string UpdateLog => Path.Combine(CollectorPaths.Root, "update.log");

    /// <summary>The shortcut in the user's own Start menu.</summary>
    public static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Obtafen.lnk");
}
