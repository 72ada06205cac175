namespace PmsCollector;

/// <summary>What the .NET 6+ SDK generates for a Windows Forms app, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
