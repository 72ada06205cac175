using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PmsCollector.Core;
using PmsCollector.Editions;

namespace PmsCollector.Install;

/// <summary>
/// Keeps one collector window per user: a later window launch hands its arguments to the running
/// instance, which comes forward, and the later process exits.
/// </summary>
/// <remarks>
/// Who is first is decided by a byte-range lock on a file under <see cref="CollectorPaths.Root"/>
/// rather than a named Mutex: Mono's named mutexes do not reach past their own process, while the
/// file lock (LockFile on Windows, fcntl under Mono) does on both, is per-user by where it lives,
/// and dies with its process, so a crashed instance leaves nothing to clear. The first instance
/// then listens on a loopback port it writes beside the lock.
/// </remarks>
internal static class Launcher
{
    /// <summary>The first line of a forward, so a stray connection brings nothing forward.</summary>
    private const string Hello = "obtafen-launch";

    /// <summary>How long a later launch waits for the holder: it may still be starting up.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    private static string LockFile => Path.Combine(CollectorPaths.Root, "instance.lock");
    private static string PortFile => Path.Combine(CollectorPaths.Root, "instance.port");

    /// <summary>Held open for the life of the process: closing it would let a second instance in.</summary>
    private static FileStream? _held;

    /// <summary>
    /// True when the launch was handed to the running instance; false when this process is the
    /// first and now listens for later ones. Throws when an instance holds the lock but does not
    /// answer, so the crash report says so rather than a second collector starting beside it.
    /// </summary>
    public static bool TryForward(string[] args)
    {
        CollectorPaths.EnsureRoot();
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            // Retaken on every round, so a holder that exits while this one waits hands over.
            if (TryHold())
            {
                Listen();
                return false;
            }
            if (Forward(args)) return true;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Obtafen is already running but did not answer within {Patience.TotalSeconds:0} s.");
            Thread.Sleep(250);
        }
    }

    private static bool TryHold()
    {
        // Shared open, exclusive lock: the lock is what both Windows and Mono enforce across processes.
        var file = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            file.Lock(0, 1);
            _held = file;
            return true;
        }
        catch (IOException)
        {
            file.Dispose();
            return false;
        }
    }

    private static void Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(PortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture));
        new Thread(() => Serve(listener)) { IsBackground = true, Name = "launcher" }.Start();
    }

    private static void Serve(TcpListener listener)
    {
        while (true)
        {
            try
            {
                using var client = listener.AcceptTcpClient();
                client.ReceiveTimeout = client.SendTimeout = 2000;
                var stream = client.GetStream();
                // The caller closes its side after the arguments, so the read ends there.
                var lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n');
                if (lines[0] != Hello) continue;
                Startup.Breadcrumb("launch forwarded here: " + string.Join(" ", lines.Skip(1)));
                BringForward();
                var ok = Encoding.UTF8.GetBytes("ok");
                stream.Write(ok, 0, ok.Length);
            }
            catch (Exception ex) when (ex is IOException or SocketException) { /* a caller that went away */ }
        }
    }

    /// <summary>Raises the open window on its own thread; before the window exists there is nothing to raise.</summary>
    private static void BringForward()
    {
        try
        {
            if (Application.OpenForms.Count == 0) return;
            var form = Application.OpenForms[0];
            form.BeginInvoke(new Action(() =>
            {
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.Activate();
                form.BringToFront();
            }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException) { /* the window is closing */ }
    }

    private static bool Forward(string[] args)
    {
        try
        {
            var port = int.Parse(File.ReadAllText(PortFile).Trim(), CultureInfo.InvariantCulture);
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = client.SendTimeout = 2000;
            AllowForeground();
            var stream = client.GetStream();
            var request = Encoding.UTF8.GetBytes(Hello + "\n" + string.Join("\n", args));
            stream.Write(request, 0, request.Length);
            client.Client.Shutdown(SocketShutdown.Send);
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd() == "ok";
        }
        catch (Exception ex) when (ex is IOException or SocketException or FormatException or OverflowException or ArgumentException)
        {
            // The holder has not written its port yet, or the file still names an earlier one.
            return false;
        }
    }

    /// <summary>
    /// Windows lets only the process the user just started take the foreground; this passes that
    /// right on, so the running window's Activate raises it instead of flashing its taskbar button.
    /// A courtesy: where user32 cannot be reached the window is still activated as far as it can be.
    /// </summary>
    private static void AllowForeground()
    {
        try { AllowSetForegroundWindow(AsfwAny); }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { }
    }

    private const int AsfwAny = -1;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int processId);
}
