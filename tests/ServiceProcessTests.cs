using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The Service program itself, with a home, a temp folder (so its own listen queue) and a mount namespace (so its own
/// /mnt/albevex) of its own.
/// </summary>
public class ServiceProcessTests
{
    const string mount = "/mnt/albevex";
    static readonly string home = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid());

    /// <summary>Runs the commands given, then the program, in a shell; what is mounted at the mount point once it ends is printed last.</summary>
    static Process Start(StringBuilder output, string before, params string[] args)
    {
        // Run with the tests' frameworks and dependencies: ASP.NET's (the stand-in server's) supply the hosting assemblies here.
        var info = new ProcessStartInfo("unshare", ["-m", "--propagation", "private", "sh", "-c",
            $"{before} dotnet exec \"$@\"; grep ' {mount} ' /proc/self/mounts || echo 'Nothing at {mount}'", "sh",
            "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "Tests.runtimeconfig.json"),
            "--depsfile", Path.Combine(AppContext.BaseDirectory, "Tests.deps.json"), typeof(Service.Program).Assembly.Location, .. args])
            { RedirectStandardOutput = true, WorkingDirectory = home };
        (info.Environment["HOME"], info.Environment["TMPDIR"]) = (home, Path.Combine(home, "tmp"));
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
        var runs = new[] { "/Install", "/Uninstall" }.Select(arg => (output: new StringBuilder(), arg)).Select(r => (r.output, p: Start(r.output, "", r.arg))).ToList();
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
        var output = new StringBuilder();
        using var p = Start(output, $"mkdir -p {mount} && mount -t tmpfs stale {mount} &&");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Shows(output, "Mounted") && Shows(output, "Server listening"), 30000), output.ToString());
            Assert.Contains($"/dev/fuse {mount} fuse", File.ReadAllText($"/proc/{p.Id}/mounts"));
            Assert.Equal("My Devices\nShared With Me\n", ServiceFixture.Sh($"nsenter -t {p.Id} -m ls {mount}"));
            ServiceFixture.Sh($"pkill -TERM -P {p.Id}");
            Assert.True(p.WaitForExit(20000));
            p.WaitForExit();
            Assert.True(Shows(output, "Unmounted") && Shows(output, $"Nothing at {mount}"), output.ToString());
        }
        finally
        {
            // The namespace, and whatever is mounted in it, ends with its processes.
            if (!p.HasExited) p.Kill(true);
        }
    }
}
