using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FileQuickie;
using Microsoft.AspNetCore.Builder;
using Microsoft.FSharp.Core;
using Shared;
using Xunit;
using static FileQuickie.CoreTypes;

/// <summary>The stand-in server on a loopback port of its own, shared by the tests of the core.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string Url;
    public readonly WebApplication App;

    public ServerFixture()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped right away so that the
        // server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        App = Server.ServerApp.Build("--urls", Url);
        // Blocks until the web app has started, so the first test does not race the server.
        App.StartAsync().Wait();
    }

    public void Dispose() => App.StopAsync().Wait();
}

/// <summary>
/// The core's module values are per process, so these tests must not run alongside tests of another
/// collection.
/// </summary>
[CollectionDefinition("core", DisableParallelization = true)]
public class CoreCollection : ICollectionFixture<ServerFixture> { }

[Collection("core")]
public class CoreStateTests(ServerFixture server)
{
    /// <summary>
    /// Eight hex digits of a new Guid, e.g. "user-3f9a0c12", make a clash with a name already in
    /// the shared store unlikely.
    /// </summary>
    static string NewUser() => "user-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void StartKeepsItsSettingsAndChecksTheServersVersion()
    {
        using var device = new Device(server.Url, useNative: null);
        // ApiVersionCompatible stays null until the version check has an answer.
        Assert.True(device.WaitFor(m => m.ApiVersionCompatible != null));
        Assert.True(device.Core.Model.ApiVersionCompatible.Value);
        // Reopens the settings.json that the core wrote, so the checks read what was saved rather
        // than the model.
        var storage = createFileStringStorage(Path.Combine(device.Dir, "settings.json"));
        Assert.Equal(device.Core.Model.Name, storage.load.Invoke("Name"));
        Assert.Equal(device.Core.Model.Keys.Private, storage.CreateOrGetPrivateKey());
        Assert.Equal(ApiVersionModule.API_VERSION, storage.load.Invoke("ApiVersion"));
        Assert.Equal(ApiVersionModule.PEER_API_VERSION, storage.load.Invoke("PeerApiVersion"));
        // No UseNative setting was written at 188, so the "True" found here was stored by the core
        // itself.
        Assert.Equal("True", storage.load.Invoke("UseNative"));
    }

    [Fact]
    public void LoginGivesATokenOnceAndRefusesWrongOrBlankCredentials()
    {
        var user = NewUser();
        using var device = new Device(server.Url);
        // Registers through the API directly and not through the core, so the device holds no
        // token before its logins.
        Assert.True(Device.Run(API.Register.Invoke(Tuple.Create(new RegisterModel(user, "secret"), new DeviceRegistration()))).IsOk);
        // A blank password fails just as a wrong one does; each failure waits for LoginInProgress
        // to clear before the next attempt.
        Assert.Null(device.Login(user, " "));
        Assert.True(device.WaitFor(m => !m.LoginInProgress));
        Assert.Null(device.Login(user, "wrong"));
        Assert.True(device.WaitFor(m => !m.LoginInProgress));
        var token = device.Login(user, "secret");
        Assert.NotNull(token);
        Assert.True(device.WaitFor(m => m.LoginToken != null && !m.LoginInProgress));
        Assert.Equal(token, device.Core.Model.LoginToken.Value.Token);
        // A second login on a signed-in device is expected to return the same token.
        Assert.Equal(token, device.Login(user, "secret"));
    }

    [Fact]
    public void RegisterSignsInANewUserAndRefusesATakenName()
    {
        var user = NewUser();
        using var device = new Device(server.Url);
        Assert.True(device.Register(user, "secret"));
        Assert.True(device.WaitFor(m => m.LoginToken != null));
        // The store refuses a name that is already registered, so Register reports false.
        Assert.False(device.Register(user, "again"));
    }

    [Fact]
    public void AnUnreachableServerFailsTheLoginAndTheVersionCheck()
    {
        // Nothing is expected to listen on loopback port 9, so both the version check and the
        // login fail.
        using var device = new Device("http://127.0.0.1:9");
        Assert.True(device.WaitFor(m => m.ApiVersionCompatible != null));
        Assert.False(device.Core.Model.ApiVersionCompatible.Value);
        Assert.Null(device.Login(NewUser(), "secret"));
        Assert.True(device.WaitFor(m => !m.LoginInProgress));
    }

    [Fact]
    public void SharingMapsTheFolderAndNotesItsMembers()
    {
        using var device = new Device(server.Url);
        device.Register(NewUser(), "secret");
        // Permissions 0 leave the members to the server, which makes the owner the one member with
        // permissions 3, as 244 checks.
        var folder = device.Share("docs", 0, "a.txt", "hello");
        var model = device.Core.Model;
        // MappedPathIds maps the folder to its share id, and SharingWith is keyed by the same id.
        var id = model.MappedPathIds[folder];
        Assert.Equal(3L, model.LoginToken.Value.SharingWith[id].Single().Value.Permissions);
        Assert.Contains("docs", device.List("/"));
        Assert.Equal(new[] { "a.txt" }, device.List("/docs"));
        // The mapping is also saved in settings, under the same id.
        Assert.Equal(folder, createFileStringStorage(Path.Combine(device.Dir, "settings.json")).GetMappedPaths()[id]);
        // Mapping the same folder again under a new Guid replaces the earlier entry: the old id
        // leaves MappedPaths and only one mapping remains.
        device.Share("docs", 0);
        Assert.True(device.WaitFor(m => !m.MappedPaths.ContainsKey(id)));
        Assert.Single(device.Core.Model.MappedPaths);
    }

    [Fact]
    public void EventsReachTheServer()
    {
        using var device = new Device(server.Url);
        // StoreOf gives the running app's Store, whose Events queue records every event call in
        // order, including calls from other tests.
        var events = Server.ServerApp.StoreOf(server.App).Events;
        CoreState.logEvent.Invoke(EventType.NewError("boom", null));
        // Searches the whole queue for an Error event whose message is "boom", because events from
        // other tests share it.
        Assert.True(System.Threading.SpinWait.SpinUntil(() => events.Any(e => e.Item2 is EventType.Error error && error.Item1 == "boom"), 10000));
    }
}

/// <summary>
/// Also in the "core" collection, so it uses the same server and does not run alongside the other
/// core tests.
/// </summary>
[Collection("core")]
public class TwoDevicesTests(ServerFixture server)
{
    [Fact]
    public void DevicesOfOneUserSeeReadAndWriteEachOthersSharedFolders()
    {
        var user = "user-" + Guid.NewGuid().ToString("N")[..8];
        // 5000 characters that cycle a to z, so every offset has a known letter: offset 4321 is
        // 4321 mod 26 = 5, that is 'f'.
        var text = string.Concat(Enumerable.Range(0, 5000).Select(i => (char)('a' + i % 26)));
        using var a = new Device(server.Url);
        Assert.True(a.Register(user, "secret"));
        // B runs in an AssemblyLoadContext of its own and logs in as the same user, so A sees its
        // folders under My Devices.
        using var b = new RemoteDevice(server.Url);
        Assert.NotNull(b.Call("Login", user, "secret"));
        // Each side waits until it sees the other as a connected peer and its bridge is InGroup.
        Assert.True(a.WaitPeers(1));
        Assert.True((bool)b.Call("WaitPeers", 1));
        // Permissions 3, 1 and 4: the test expects docs to be readable and writable, readonly to
        // be readable only, and private to be neither listed nor readable.
        var docs = (string)b.Call("Share", "docs", 3L, new[] { "a.txt", text });
        var readOnly = (string)b.Call("Share", "readonly", 1L, new[] { "r.txt", "keep" });
        b.Call("Share", "private", 4L, new[] { "p.txt", "none" });

        var name = (string)b.Call("Name");
        Assert.Equal(new[] { name }, a.List("/My Devices"));
        Assert.Equal(new[] { "docs", "readonly" }, a.List("/My Devices/" + name));
        Assert.Equal(new[] { "a.txt" }, a.List("/My Devices/" + name + "/docs"));
        // Count 10000 exceeds the 5000 characters; Read stops at the first empty read, so the
        // whole text comes back.
        Assert.Equal(text, a.Read($"/My Devices/{name}/docs/a.txt", 0, 10000));
        Assert.Equal(text.Substring(4321, 600), a.Read($"/My Devices/{name}/docs/a.txt", 4321, 600));

        a.Write($"/My Devices/{name}/docs/a.txt", 2, "XYZ");
        // Writing "XYZ" at offset 2 over "abcdef…" gives "abXYZf" on B's disk.
        Assert.Equal("abXYZf", File.ReadAllText(Path.Combine(docs, "a.txt"))[..6]);
        // B logs what its transfer wrote and read once the channel closes.
        var events = Server.ServerApp.StoreOf(server.App).Events;
        // Item4 is expected to hold 3 bytes written (the "XYZ") and 0 bytes read.
        Assert.True(System.Threading.SpinWait.SpinUntil(() => events.Any(e => e.Item2 is EventType.StreamRequested { Item4: { Item1: 3L, Item2: 0L } }), 20000));

        // A file that shrinks under an open stream: the range past its end still comes back, and the stream goes on serving.
        var vfs = a.Core.Model.VFS;
        var stream = Device.Run(vfs.OpenFile(vfs.GetMountPathFromNormalizedPath($"/My Devices/{name}/docs/a.txt")));
        File.WriteAllText(Path.Combine(docs, "a.txt"), "ab");
        var buffer = new byte[100];
        Assert.Equal(100, Device.Run(stream.ReadAsync(buffer, 0, 100)));
        Assert.Equal("ab", System.Text.Encoding.UTF8.GetString(buffer, 0, 2));
        stream.Position = 200;
        Assert.Equal(10, Device.Run(stream.ReadAsync(buffer, 0, 10)));
        stream.Close();
        // The test expects a write to the read-only folder to raise no error here and to leave the
        // file unchanged.
        a.Write($"/My Devices/{name}/readonly/r.txt", 0, "gone");
        Assert.Equal("keep", File.ReadAllText(Path.Combine(readOnly, "r.txt")));
        Assert.ThrowsAny<Exception>(() => a.Read($"/My Devices/{name}/private/p.txt", 0, 4));

        // A call whose argument does not decode is answered with an error.
        var peer = a.Core.Model.peers.Single().Value;
        var failed = new System.Threading.Tasks.TaskCompletionSource<Exception>();
        var id = Guid.NewGuid();
        // Registers a callback under id with result type bool; only its failure handler completes
        // the task.
        a.Core.Dispatch(CoreMsg.NewAddCallBack(id, typeof(bool), FuncConvert.FromAction<object>(_ => { }), FuncConvert.FromAction<Exception>(e => failed.TrySetResult(e))));
        // Sends a Request straight to the peer under that id, so the peer's error answer reaches
        // the failure handler registered above.
        peer.Main.SendPeerMsg(a.Core.Model.Keys.Private, WebRTC.PeerMsg.NewRequest(id, "CreateFile", "{not json"));
        Assert.True(failed.Task.Wait(20000));

        b.Dispose();
        // Disposing B should drop it from A's peers and remove its folder from My Devices.
        Assert.True(a.WaitFor(m => m.peers.IsEmpty));
        Assert.Empty(a.List("/My Devices"));
    }
}
