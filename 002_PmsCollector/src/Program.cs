/*
 * Starts the WinForms app on an STA thread; Startup.Run receives the arguments and a factory
 * choosing field or standard main form.
 */
using PmsCollector.Editions;
using PmsCollector.Interop;
using PmsCollector.Vision;

namespace PmsCollector;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        return Startup.Run(args, () => Edition.IsField
            ? new Ui.FieldMainForm()
            : new Ui.MainForm());
    }
}
