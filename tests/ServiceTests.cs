/*
 * Integration tests that start an HTTP server on a loopback address with an OS-chosen port, build
 * a device and core against it, share a local folder, run an IPC listener over that core and mount
 * a file system in a folder of the device. xUnit builds the fixture once for the class and
 * disposes it afterwards. Each test then drives the same core through a different surface: shell
 * commands on the mount, IPC clients that call functions and open streams, or core messages that
 * come back as events. All tests use the one shared folder, so each writes files under its own
 * names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileQuickie;
using IpcClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Shared;
using Xunit;
using static FileQuickie.CoreTypes;
using static FileQuickie.CoreTypes.IPCTypes;

/// <summary>
/// A core (CoreState's) against the stand-in server, with a local folder shared at Share, served by the IPC listener
/// (one per test run: listeners share the listen queue's clients) and mounted under a folder of its own.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>Where the VFS serves the shared folder Files: "/{share id}".</summary>
    public readonly string Share;
    /// <summary>
    /// Base URL the server actually bound to, taken from its first address once it has started.
    /// </summary>
    public readonly string Server;
    readonly Device device;
    public readonly ICoreClient<CoreModel, CoreMsg> Core;
    public readonly Service.FileQuickieFileSystem Fs;
    /// <summary>
    /// Port 0 lets the OS pick a free port, so parallel runs don't clash over a fixed one.
    /// </summary>
    readonly WebApplication server = global::Server.ServerApp.Build("--urls", "http://127.0.0.1:0");

    /// <summary>
    /// The local folder behind the share; tests write here and compare it with what the mount or
    /// IPC shows.
    /// </summary>
    public string Files => Path.Combine(device.Dir, "files");

    public ServiceFixture()
    {
        // Started first, so that Urls can be read and handed to the device.
        server.Start();
        Server = server.Urls.First();
        device = new Device(Server);
        Core = device.Core;
        // The key returned for the shared folder looks up the id the core serves it under, so
        // Share becomes "/" followed by that id.
        var folder = device.Share("files", 3L);
        Share = "/" + Core.Model.MappedPathIds[folder];
        // The listener runs on a thread-pool task for the whole run and is never awaited; every
        // Client in the tests connects to it.
        Task.Run(new Bridge.CoreHelpers.ServerListener(Core).Invoke);
        Fs = new Service.FileQuickieFileSystem(Core) { MountPoint = Path.Combine(device.Dir, "mnt") };
        Fs.Mount();
        // Waits up to ten seconds for the mount point to show in /proc/mounts, so the tests don't
        // race the mount; the result of the wait is not checked.
        SpinWait.SpinUntil(() => File.ReadAllText("/proc/mounts").Contains(Fs.MountPoint), 10000);
    }

    /// <summary>
    /// Tears down in reverse order of setup: unmount first, then the device, then the server,
    /// blocking until it has stopped.
    /// </summary>
    public void Dispose()
    {
        ((IDisposable)Fs).Dispose();
        device.Dispose();
        server.StopAsync().Wait();
    }

    /// <summary>Runs a shell command, giving its output and errors.</summary>
    public static string Sh(string command)
    {
        // The brace group with 2>&1 folds stderr into stdout inside the shell, so messages such as
        // "No such file or directory" come back in the returned text.
        using var p = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", $"{{ {command}; }} 2>&1"]) { RedirectStandardOutput = true });
        var output = p.StandardOutput.ReadToEnd();
        // The output is read to its end before waiting, so a full pipe can't block the child.
        p.WaitForExit();
        return output;
    }
}

/// <summary>
/// The "core" collection keeps this class from running in parallel with other classes in that
/// collection.
/// </summary>
[Collection("core")]
public class ServiceTests(ServiceFixture f) : IClassFixture<ServiceFixture>
{
    static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    [Fact]
    public void TheMountShowsTheFoldersAndServesASharedFolder()
    {
        // Runs each command inside the shared folder as seen through the mount, so file names
        // below are relative to it.
        string Sh(string command) => ServiceFixture.Sh($"cd '{Path.Combine(f.Fs.MountPoint, "files")}' && {command}");
        string OnDisk(string name) => File.ReadAllText(Path.Combine(f.Files, name));
        File.WriteAllText(Path.Combine(f.Files, "a.txt"), "hello");
        // LC_ALL=C fixes the sort order of ls: uppercase sorts before lowercase, so "My Devices"
        // and "Shared With Me" come before "files".
        Assert.Equal("My Devices\nShared With Me\nfiles\n", ServiceFixture.Sh($"LC_ALL=C ls '{f.Fs.MountPoint}'"));
        Assert.Contains("a.txt\n", Sh("ls"));
        Assert.Equal("hello", Sh("cat a.txt"));
        // Writes through the mount and checks the local file; truncating to 5 then cuts "hello
        // world" back to "hello".
        Sh("printf 'hello world' > a.txt");
        Assert.Equal("hello world", OnDisk("a.txt"));
        Sh("truncate -s 5 a.txt");
        Assert.Equal("hello", OnDisk("a.txt"));
        // A listing and a status seen before a move are not shown after it.
        Sh("printf new > b.txt && ls && stat b.txt && mv b.txt c.txt");
        // The move is checked on disk first, then through a fresh listing and through reads on the
        // mount.
        Assert.Equal("new", OnDisk("c.txt"));
        Assert.False(File.Exists(Path.Combine(f.Files, "b.txt")));
        var listing = Sh("ls");
        Assert.Contains("c.txt\n", listing);
        Assert.DoesNotContain("b.txt", listing);
        Assert.Contains("No such file or directory", Sh("cat b.txt"));
        Assert.Equal("new", Sh("cat c.txt"));
        Assert.Contains("No such file or directory", Sh("cat missing.txt"));
        Directory.CreateDirectory(Path.Combine(f.Files, "empty"));
        // Calls the directory-read handler directly with a path relative to the mount root; an
        // empty folder gives status 0 and no entries.
        Assert.Equal(0, (int)f.Fs.OnReadDirectory("/files/empty", null, out var entries));
        Assert.Empty(entries);
    }

    [Fact]
    public void SettingsAreSetGotAndCleared()
    {
        // Each Client is a separate IPC connection to the fixture's listener, disposed at the end
        // of the test.
        using var c = new Client();
        // Set takes a (key, value) pair as JSON. Get returns an F# option, where None arrives as
        // null, which the last assertion expects after Clear.
        c.Call<Unit>(Functions.Set, Client.Json(Tuple.Create("Colour", "blue")));
        Assert.Equal("blue", c.Call<FSharpOption<string>>(Functions.Get, Client.Json("Colour")).Value);
        c.Call<Unit>(Functions.Clear);
        Assert.Null(c.Call<FSharpOption<string>>(Functions.Get, Client.Json("Colour")));
    }

    /// <summary>Needs the real CoreState: the shim's update never answers a login.</summary>
    [Fact]
    public async Task LoginGivesTheTokenOrNull()
    {
        using var http = new HttpClient();
        // Registers the user on the server's register route over HTTP, so the IPC login below has
        // an account to check.
        var registered = await http.PostAsync(f.Server + Route.builder("IDefaultApi", "register"),
            new StringContent(Client.Json(Tuple.Create(new RegisterModel("ann", "secret"), new DeviceRegistration()))));
        Assert.True(registered.IsSuccessStatusCode);
        using var c = new Client();
        // A wrong password gives None (null), and the right one gives Some non-empty token.
        Assert.Null(c.Call<FSharpOption<string>>(Functions.Login, Client.Json(new LoginModel("ann", "wrong"))));
        Assert.NotEmpty(c.Call<FSharpOption<string>>(Functions.Login, Client.Json(new LoginModel("ann", "secret"))).Value);
    }

    [Fact]
    public void AListingComesInPages()
    {
        var folder = Directory.CreateDirectory(Path.Combine(f.Files, "list")).FullName;
        foreach (var name in new[] { "a", "b", "c", "d", "e" }) File.WriteAllText(Path.Combine(folder, name), name);
        using var c = new Client();
        // List opens a listing of the shared subfolder and returns its id; each Page call then
        // takes (id, page size 2).
        var id = c.Call<Guid>(Functions.List, Client.Json(f.Share + "/list"));
        var args = Client.Json(Tuple.Create(id, FSharpOption<int>.Some(2)));
        // Five files with a page size of 2 give pages of 2, 2 and 1 entries, then an empty fourth
        // page. The second page starts at "c", whose one-letter content makes its size 1.
        var pages = Enumerable.Range(0, 4).Select(_ => c.Call<Tuple<string, EntryMetadata>[]>(Functions.Page, args)).ToList();
        Assert.Equal(new[] { 2, 2, 1, 0 }, pages.Select(p => p.Length));
        Assert.Equal(Tuple.Create(f.Share + "/list/c", 1L), Tuple.Create(pages[1][0].Item1, pages[1][0].Item2.Size));
        // The listing is dropped once a page comes back empty, so a further page fails: null.
        Assert.Equal("null", ((IPCServerMessage.FuncSuccess)c.Send(Functions.Page, args)).json);
    }

    [Fact]
    public void AStreamReadsWritesFlushesAndSetsItsLength()
    {
        File.WriteAllText(Path.Combine(f.Files, "s.txt"), "hello");
        using var c = new Client();
        // Open gives a stream over the shared file. Its operations return 0 on success and 1 on
        // failure, as the raw requests at the end show.
        using (var s = c.Open(f.Share + "/s.txt"))
        {
            Assert.Equal("hello", Text(s.Read(100)));
            // The write goes at the position left after reading 5 bytes, so "!!" is appended;
            // after Flush it is visible on disk.
            Assert.Equal(0, s.Write("!!"u8.ToArray()));
            Assert.Equal(0, s.Flush());
            Assert.Equal("hello!!", File.ReadAllText(Path.Combine(f.Files, "s.txt")));
            // SetLength(4) leaves "hell", and reading after a seek to 1 gives "ell".
            Assert.Equal(0, s.SetLength(4));
            Assert.Equal(0, s.Seek(1));
            Assert.Equal("ell", Text(s.Read(100)));
            // Raw requests with a negative read count, a negative seek offset and the unknown op
            // code 99 each return 1.
            Assert.Equal(1, s.Send(StreamOp.Read, BitConverter.GetBytes(-1)));
            Assert.Equal(1, s.Send(StreamOp.Seek, BitConverter.GetBytes(-1L)));
            Assert.Equal(1, s.Send(99));
        }
        // Opening a missing path still succeeds as a call, but its JSON result is null rather than
        // a stream.
        Assert.Equal("null", ((IPCServerMessage.FuncSuccess)c.Send(Functions.Open, Client.Json(f.Share + "/missing"))).json);
    }

    [Fact]
    public void ModelEventsReachEveryClient()
    {
        using var a = new Client();
        using var b = new Client();
        // A call first, so that both sessions are up before the event.
        foreach (var c in new[] { a, b }) c.Call<FSharpOption<string>>(Functions.Get, Client.Json("Name"));
        // The rename goes through the core and must reach both sessions as a model event tagged
        // "Name".
        f.Core.Dispatch(CoreMsg.NewName("Renamed"));
        foreach (var c in new[] { a, b })
        {
            (IPCModel model, string msg) e;
            // Events for other messages that arrive first are skipped.
            do e = c.NextEvent(); while (e.msg != "Name");
            Assert.Equal("Renamed", e.model.Name);
        }
    }
}
