/*
 * Lets tests drive a core client through blocking helpers: each one dispatches a CoreMsg or calls
 * the model's VFS, then waits up to 20 seconds for a callback or a model condition. RemoteDevice
 * loads this same test assembly into a new load context and reaches a Device there only by method
 * name through reflection, so its arguments and results have to be types that both contexts share.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using FileQuickie;
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static FileQuickie.CoreTypes;

/// <summary>
/// A core as the service runs one (settings in a folder of its own, folders shared through FileSystem.FS), driven by
/// primitive calls so that a second device can run in an AssemblyLoadContext of its own (see RemoteDevice): the
/// core's module values are per process.
/// </summary>
public sealed class Device : IDisposable
{
    /// <summary>
    /// A new temp folder for each device holds its settings and shared folders; eight of its
    /// characters also make the device name (353).
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "fq-device-" + Guid.NewGuid());
    public readonly ICoreClient<CoreModel, CoreMsg> Core;

    public Device(string server, string useNative = null)
    {
        Directory.CreateDirectory(Dir);
        var storage = createFileStringStorage(Path.Combine(Dir, "settings.json"));
        // Both settings are written before the core is created, so they are already in storage
        // when init runs.
        if (server != null) FSharpFunc<string, string>.InvokeFast(storage.save, "DevSettingsServer", server);
        if (useNative != null) FSharpFunc<string, string>.InvokeFast(storage.save, "UseNative", useNative);
        // GetFileName(Dir)[10..18] skips "fq-device-" (10 characters) and takes the first 8 of the
        // Guid, e.g. "device-1a2b3c4d"; each mapped folder is served by FileSystem.FS with a no-op
        // change callback.
        var deps = new CoreTypes.Dependencies(storage, FuncConvert.FromFunc<Unit, string>(_ => "device-" + Path.GetFileName(Dir)[10..18]),
            FuncConvert.FromAction<Notification>(_ => { }), FuncConvert.FromFunc<string, FSharpOption<FileQuickie.Dependencies.IFileSystem>>(path => FSharpOption<
                FileQuickie.Dependencies.IFileSystem>.Some(FileSystem.FS(path, FuncConvert.FromAction<Unit>(_ => { })))), FuncConvert.FromAction<string>(_ => { }), DeviceType.Linux, "tests");
        Core = CoreClient.createCoreClient<CoreTypes.Dependencies, CoreModel, CoreMsg>(deps, FuncConvert.FromFunc<CoreTypes.Dependencies, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>(CoreState.init),
            FuncConvert.FromFunc<CoreMsg, CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>(CoreState.update), FuncConvert.FromAction<CoreModel>(CoreState.dispose));
    }

    /// <summary>
    /// Waits at most 20000 ms; RunSynchronously throws if the async work has not finished by then.
    /// </summary>
    public static T Run<T>(FSharpAsync<T> a) => FSharpAsync.RunSynchronously(a, FSharpOption<int>.Some(20000), null);

    /// <summary>
    /// Returns false after 20 seconds instead of throwing, so tests can assert on it.
    /// </summary>
    public bool WaitFor(Func<CoreModel, bool> condition) => SpinWait.SpinUntil(() => condition(Core.Model), 20000);

    /// <summary>The token, or null when the login fails.</summary>
    public string Login(string user, string password)
    {
        var result = new TaskCompletionSource<string>();
        // The first callback reports failure as null and the second reports the token;
        // TrySetResult keeps whichever comes first.
        Core.Dispatch(CoreMsg.NewLoginAttempt(new LoginModel(user, password), FuncConvert.FromAction<Unit>(_ => result.TrySetResult(null)),
            FuncConvert.FromAction<string>(token => result.TrySetResult(token))));
        if (!result.Task.Wait(20000)) throw new TimeoutException();
        // After a success it also waits until the model holds the token, so callers can read the
        // model right after.
        WaitFor(m => result.Task.Result == null || m.LoginToken != null);
        return result.Task.Result;
    }

    public bool Register(string user, string password)
    {
        var result = new TaskCompletionSource<bool>();
        Core.Dispatch(CoreMsg.NewRegisterAttempt(new RegisterModel(user, password), FuncConvert.FromAction<Unit>(_ => result.TrySetResult(false)),
            FuncConvert.FromAction<Unit>(_ => result.TrySetResult(true))));
        if (!result.Task.Wait(20000)) throw new TimeoutException();
        WaitFor(m => !result.Task.Result || m.LoginToken != null);
        return result.Task.Result;
    }

    /// <summary>Shares a new folder holding the given files; permissions 0 leaves the members to the server. Before sign-in it is only served.</summary>
    public string Share(string name, long permissions, params string[] files)
    {
        var folder = Path.Combine(Dir, name);
        Directory.CreateDirectory(folder);
        // Files are given as name/content pairs; a lone last element is ignored.
        for (var i = 0; i + 1 < files.Length; i += 2) File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
        // An explicit permission yields one member whose id is Guid.Empty.
        var members = permissions == 0 ? FSharpList<ShareMember>.Empty : ListModule.Singleton(new ShareMember(new Member(Guid.Empty), permissions));
        Core.Dispatch(CoreMsg.NewAddMappedPath(Guid.NewGuid(), folder, members));
        // Waits for the mapping and, once signed in, also for its share to appear in SharingWith;
        // before sign-in only the mapping is awaited.
        WaitFor(m => m.MappedPathIds.ContainsKey(folder) && (m.LoginToken == null || m.LoginToken.Value.SharingWith.ContainsKey(m.MappedPathIds[folder])));
        return folder;
    }

    public string Name() => Core.Model.Name;

    /// <summary>
    /// Counts only peers whose bfb is set, and also requires the bridge to be InGroup.
    /// </summary>
    public bool WaitPeers(int count) => WaitFor(m => m.peers.Count(p => p.Value.bfb != null) == count && m.bridgeState.Tag == BridgeConnectionState.Tags.InGroup);

    /// <summary>The names in a folder of the VFS, by the path the user sees ("/My Devices/…").</summary>
    public string[] List(string path)
    {
        var vfs = Core.Model.VFS;
        // Turns the user path into a mount path, lists every entry with no filter or paging, maps
        // each back to a user path and keeps its last name, then sorts.
        return Run(AsyncSeq.toArrayAsync(vfs.EnumerateEntries(vfs.GetMountPathFromNormalizedPath(path), null, null, null, null, null)))
            .Select(e => Config.nameFromPath(vfs.GetMountNormalizedPath(e.Item1))).OrderBy(n => n).ToArray();
    }

    public string Read(string path, long offset, int count)
    {
        var stream = Run(Core.Model.VFS.OpenFile(Core.Model.VFS.GetMountPathFromNormalizedPath(path)));
        stream.Position = offset;
        var buffer = new byte[count];
        var read = 0;
        // ReadAsync may return fewer bytes than asked, so it loops until count bytes are read or a
        // read returns 0.
        for (int n; read < count && (n = Run(stream.ReadAsync(buffer, read, count - read))) > 0;) read += n;
        stream.Close();
        return System.Text.Encoding.UTF8.GetString(buffer, 0, read);
    }

    public void Write(string path, long offset, string text)
    {
        var stream = Run(Core.Model.VFS.OpenFile(Core.Model.VFS.GetMountPathFromNormalizedPath(path)));
        stream.Position = offset;
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        Run(stream.WriteAsync(bytes, 0, bytes.Length));
        // Flushes before closing, so the bytes are written before the caller checks the file.
        Run(stream.FlushAsync());
        stream.Close();
    }

    public void Dispose() => Core.Dispose();
}

/// <summary>A Device in an AssemblyLoadContext of its own, called by name with primitive arguments.</summary>
public sealed class RemoteDevice : IDisposable
{
    sealed class Context(string dir) : AssemblyLoadContext("device-" + Guid.NewGuid())
    {
        /// <summary>
        /// Loads every assembly found next to the tests into this context, giving FileQuickie and
        /// its dependencies a second copy with module values of their own; null leaves any other
        /// assembly to the default context.
        /// </summary>
        protected override Assembly Load(AssemblyName name) =>
            File.Exists(Path.Combine(dir, name.Name + ".dll")) ? LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll")) : null;
    }

    readonly object device;

    public RemoteDevice(string server)
    {
        var tests = typeof(Device).Assembly.Location;
        // The Device type comes from the new context, so it is a separate class; server and null
        // match Device(string, string).
        device = Activator.CreateInstance(new Context(Path.GetDirectoryName(tests)).LoadFromAssemblyPath(tests).GetType("Device"), server, null);
    }

    /// <summary>
    /// Looks the method up by name alone, so a name with overloads would make GetMethod throw
    /// AmbiguousMatchException.
    /// </summary>
    public object Call(string method, params object[] args) => device.GetType().GetMethod(method).Invoke(device, args);

    public void Dispose() => Call("Dispose");
}
