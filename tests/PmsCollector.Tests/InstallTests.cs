using System.Diagnostics;
using System.Reflection;
using System.Text;
using PmsCollector.Core;
using PmsCollector.Install;
using Xunit;

namespace PmsCollector.Tests;

public class InstallTests
{
    /// <summary>
    /// A shortcut as the shell writes one for a local file: header, then a LinkInfo with a
    /// VolumeID, the ANSI LocalBasePath and an empty CommonPathSuffix, then the terminal block.
    /// </summary>
    private static byte[] Lnk(string localBasePath)
    {
        var path = Encoding.ASCII.GetBytes(localBasePath + "\0");
        const int infoHeader = 0x1C, volumeId = 0x11;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x2);                                        // HasLinkInfo
        w.Write(new byte[0x4C - 0x18]);
        w.Write(infoHeader + volumeId + path.Length + 1);    // LinkInfoSize
        w.Write(infoHeader);
        w.Write(0x1);                                        // VolumeIDAndLocalBasePath
        w.Write(infoHeader);                                 // VolumeIDOffset
        w.Write(infoHeader + volumeId);                      // LocalBasePathOffset
        w.Write(0);                                          // no network block
        w.Write(infoHeader + volumeId + path.Length);        // CommonPathSuffixOffset
        w.Write(volumeId); w.Write(3); w.Write(0x1234); w.Write(0x10); w.Write((byte)0);
        w.Write(path);
        w.Write((byte)0);                                    // empty suffix
        w.Write(0);                                          // terminal block
        return ms.ToArray();
    }

    [Fact]
    public void ReadTarget_ReadsTheLocalPathAndNullForGarbage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lnk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var bytes = Lnk(@"C:\Marg\margwin.exe");
            var good = Path.Combine(dir, "MARG.lnk");
            var cut = Path.Combine(dir, "cut.lnk");
            var noise = Path.Combine(dir, "noise.lnk");
            File.WriteAllBytes(good, bytes);
            File.WriteAllBytes(cut, bytes.Take(0x60).ToArray());
            var random = new byte[300];
            new Random(9).NextBytes(random);
            File.WriteAllBytes(noise, random);

            Assert.Equal(@"C:\Marg\margwin.exe", ShellLink.ReadTarget(good));
            Assert.Null(ShellLink.ReadTarget(cut));
            Assert.Null(ShellLink.ReadTarget(noise));
            Assert.Null(ShellLink.ReadTarget(Path.Combine(dir, "missing.lnk")));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void InstalledVersion_IsTheBuiltExesSemVerAndNullForAMissingFile()
    {
        var pia = typeof(SelfInstaller).Assembly;
        var informational = pia.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        Assert.Equal(informational.Split('+')[0], SelfInstaller.InstalledVersion(pia.Location));
        Assert.Null(SelfInstaller.InstalledVersion(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe")));
    }

    [Fact]
    public void TryForward_HandsASecondLaunchToTheFirstAndNotOtherwise()
    {
        // Nothing holds the instance yet, so this test process becomes the first.
        Assert.False(Launcher.TryForward([]));

        // From the output folder, not Assembly.Location: the test host may run a shadow copy.
        var pia = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pia.exe");
        var marker = "--test-" + Guid.NewGuid().ToString("N");
        using var second = Process.Start(new ProcessStartInfo(pia, marker) { UseShellExecute = false })!;
        // A launch that was not handed over would open its window and never exit by itself.
        var exited = second.WaitForExit(60_000);
        if (!exited) second.Kill();

        Assert.True(exited);
        Assert.Equal(0, second.ExitCode);
        Assert.Contains("launch forwarded here: " + marker, File.ReadAllText(CollectorPaths.LaunchLog));
    }
}
