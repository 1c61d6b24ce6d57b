using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>The Service program itself, with a home, a temp folder (so its own listen queue) and a mount point of its own.</summary>
public class ServiceProcessTests
{
    static readonly string home = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid()), mount = Path.Combine(home, "mnt");

    static Process Start(StringBuilder output, params string[] args)
    {
        // Run with the tests' frameworks and dependencies: ASP.NET's (the stand-in server's) supply the hosting assemblies here.
        var info = new ProcessStartInfo("dotnet", ["exec", "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "Tests.runtimeconfig.json"),
            "--depsfile", Path.Combine(AppContext.BaseDirectory, "Tests.deps.json"), typeof(Service.Program).Assembly.Location, .. args])
            { RedirectStandardOutput = true, WorkingDirectory = home };
        (info.Environment["HOME"], info.Environment["TMPDIR"], info.Environment["ALBEVEX_MOUNT"]) = (home, Path.Combine(home, "tmp"), mount);
        var p = Process.Start(info);
        p.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        p.BeginOutputReadLine();
        return p;
    }

    static bool Shows(StringBuilder output, string text) { lock (output) return output.ToString().Contains(text); }

    static ServiceProcessTests()
    {
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        Directory.CreateDirectory(Path.Combine(home, ".local/share/albevex"));
        File.WriteAllText(Path.Combine(home, ".local/share/albevex/settings.json"), "{\"DevSettingsServer\":\"http://127.0.0.1:9\"}");
    }

    [Fact]
    public void InstallAndUninstallOffWindowsPrintResTrue()
    {
        var runs = new[] { "/Install", "/Uninstall" }.Select(arg => (output: new StringBuilder(), arg)).Select(r => (r.output, p: Start(r.output, r.arg))).ToList();
        foreach (var (output, p) in runs)
        {
            Assert.True(p.WaitForExit(20000));
            p.WaitForExit();
            Assert.True(Shows(output, "Res: true"));
        }
    }

    [Fact]
    public void ServiceClearsAStaleMountMountsAndStopsOnSigterm()
    {
        Directory.CreateDirectory(mount);
        ServiceFixture.Sh($"mount -t tmpfs stale '{mount}'");
        var output = new StringBuilder();
        using var p = Start(output);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Shows(output, "Mounted") && Shows(output, "Server listening"), 30000), output.ToString());
            Assert.Contains($"/dev/fuse {mount} fuse", File.ReadAllText("/proc/mounts"));
            Assert.Equal("My Devices\nShared With Me\n", ServiceFixture.Sh($"ls '{mount}'"));
            ServiceFixture.Sh($"kill -TERM {p.Id}");
            Assert.True(p.WaitForExit(20000));
            p.WaitForExit();
            Assert.True(Shows(output, "Unmounted"), output.ToString());
            Assert.DoesNotContain(mount, File.ReadAllText("/proc/mounts"));
        }
        finally
        {
            if (!p.HasExited) p.Kill();
            ServiceFixture.Sh($"grep -q ' {mount} ' /proc/mounts && umount -l '{mount}'; grep -q ' {mount} ' /proc/mounts && umount -l '{mount}'");
        }
    }
}
