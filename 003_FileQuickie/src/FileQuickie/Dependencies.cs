/*
 * Defines the file-system contract the core works against and two implementations of it: VFS,
 * which joins several mounted file systems and display names into one tree, and a file system over
 * a local folder. VFS sends each call to the mount with the longest matching path prefix and
 * rewrites the path into that mount's own terms. For listings it puts the mount prefix back on the
 * results. The mount, display-name and icon tables share one lock and can change between calls.
 * Entries.shape gives every implementation the same filtering, sorting and paging, and Entries.Of
 * wraps synchronous work as a deferred F# async.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FSharp.Control;
using IAsyncEnumerable = FSharp.Control.IAsyncEnumerable<System.Tuple<string, Shared.EntryMetadata>>;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static FileQuickie.Streams;

namespace FileQuickie.Dependencies
{
    /// <summary>
    /// Marker interfaces with no members; the classes that implement them in
    /// DependenciesImplementation are empty too.
    /// </summary>
    public interface IED25519 { }
    public interface IMD5 { }
    public interface IAES { }
    public interface IZip { }

    /// <summary>Paths are '/'-separated and start at the file system's root.</summary>
    public interface IFileSystem
    {
        /// <summary>(the path is a folder, the path is a file); both false when it is missing.</summary>
        FSharpAsync<Tuple<bool, bool>> EntryMaybeExists(string path);
        FSharpAsync<EntryMetadata> GetFileMetadata(string path);
        /// <summary>The entries of a folder by full path; the options narrow the listing (see Entries.shape).</summary>
        IAsyncEnumerable EnumerateEntries(string path, FSharpOption<string> search, FSharpOption<int> skip, FSharpOption<int> take,
            FSharpOption<string> sortBy, FSharpOption<bool> descending);
        FSharpAsync<IStream> OpenFile(string path);
        FSharpAsync<Unit> MoveFile(string oldPath, string newPath);
        FSharpAsync<bool> CreateFile(string path);
        FSharpAsync<bool> FileExists(string path);
    }

    public static class Entries
    {
        static readonly FSharpAsyncBuilder async = ExtraTopLevelOperators.DefaultAsyncBuilder;

        /// <summary>
        /// Delay makes f run each time the async is started, not when Of is called, so an exception
        /// thrown by f fails the async instead of reaching the caller of Of.
        /// </summary>
        internal static FSharpAsync<T> Of<T>(Func<T> f) => async.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<T>>(_ => async.Return(f())));

        /// <summary>
        /// Any trailing '/' on folder is dropped first, so there is exactly one separator:
        /// Join("/a/", "b") and Join("/a", "b") both give "/a/b", and Join("", "b") gives "/b".
        /// </summary>
        internal static string Join(string folder, string name) => folder.TrimEnd('/') + "/" + name;

        /// <summary>Entries whose name holds search, sorted by "name" (the default) or "size", then skip and take.</summary>
        public static IAsyncEnumerable shape(IEnumerable<Tuple<string, EntryMetadata>> entries, FSharpOption<string> search,
            FSharpOption<int> skip, FSharpOption<int> take, FSharpOption<string> sortBy, FSharpOption<bool> descending)
        {
            // A null option (None) means no filter; otherwise Config.nameFromPath of the full path
            // must contain search, ignoring case.
            var e = entries.Where(x => search == null || Config.nameFromPath(x.Item1).Contains(search.Value, StringComparison.OrdinalIgnoreCase));
            // Any sortBy other than "size", including none, sorts by full path with ordinal
            // comparison, so "B" comes before "a".
            e = sortBy != null && sortBy.Value == "size" ? e.OrderBy(x => x.Item2.Size) : e.OrderBy(x => x.Item1, StringComparer.Ordinal);
            // Reversing happens before paging, so skip and take count from the far end: sizes 2,
            // 5, 9 sorted by size, descending, with skip 1 and take 1, give the size-5 entry.
            if (descending != null && descending.Value) e = e.Reverse();
            e = e.Skip(skip?.Value ?? 0);
            if (take != null) e = e.Take(take.Value);
            // ToList runs the whole query now, so the source is enumerated when shape is called,
            // not when the sequence is read.
            return AsyncSeq.ofSeq(e.ToList());
        }
    }

    /// <summary>
    /// A closed two-case union; each case is a single shared instance created here.
    /// </summary>
    public sealed class Icon : Union
    {
        public static class Tags { public const int Devices = 0, Group = 1; }
        private Icon(int tag) : base(tag) { }
        public static Icon Devices { get; } = new(Tags.Devices);
        public static Icon Group { get; } = new(Tags.Group);
    }

    /// <summary>The icons a mount shows instead of a folder's: closed and open.</summary>
    public sealed class IconOverrides
    {
        public IconOverrides(FSharpOption<Icon> closed, FSharpOption<Icon> open) { Closed = closed; Open = open; }
        public FSharpOption<Icon> Closed { get; }
        public FSharpOption<Icon> Open { get; }
    }

    /// <summary>
    /// The file system the user sees: file systems mounted at paths such as "/8ddcca43-…", folders implied by those
    /// paths, and display names for them ("/My Devices"). Each path is served by the file system mounted deepest above it.
    /// </summary>
    public sealed class VFS : IFileSystem
    {
        /// <summary>
        /// Guards the three tables below, all of which are keyed by mount path.
        /// </summary>
        readonly object sync = new();
        readonly Dictionary<string, IFileSystem> mounts = new();
        readonly Dictionary<string, string> displayNames = new();
        readonly Dictionary<string, IconOverrides> icons = new();

        public VFS(string name, FSharpFunc<VFS, FSharpFunc<string, FSharpFunc<bool, FSharpAsync<Unit>>>> downloadFile) { Name = name; DownloadFile = downloadFile; }
        public string Name { get; }
        /// <summary>Copies a file of this file system to the device's own disk (the flag: open it after).</summary>
        public FSharpFunc<VFS, FSharpFunc<string, FSharpFunc<bool, FSharpAsync<Unit>>>> DownloadFile { get; }

        public void AddMountNormalizedPath(string mountPath, string displayPath) { lock (sync) displayNames[mountPath] = displayPath; }
        public void AddMountIconOverides(string mountPath, IconOverrides iconOverrides) { lock (sync) icons[mountPath] = iconOverrides; }
        public void Mount(string mountPath, IFileSystem fileSystem) { lock (sync) mounts[mountPath] = fileSystem; }
        /// <summary>
        /// Drops the display name and icons together with the mount, so a later remount at the same
        /// path starts without them.
        /// </summary>
        public void Unmount(string mountPath) { lock (sync) { mounts.Remove(mountPath); displayNames.Remove(mountPath); icons.Remove(mountPath); } }

        /// <summary>"/8ddcca43-…/x" gives "/My Devices/x".</summary>
        public string GetMountNormalizedPath(string path) => Translate(path, displayNames.Select(kv => (kv.Key, kv.Value)));
        /// <summary>"/My Devices/x" gives "/8ddcca43-…/x".</summary>
        public string GetMountPathFromNormalizedPath(string path) => Translate(path, displayNames.Select(kv => (kv.Value, kv.Key)));

        /// <summary>
        /// Pairs are tried longest source first, so a nested mapping wins over its parent, and only
        /// the first match is applied. Example: with "/a" mapped to "/X", "/a/b" gives "/X/b",
        /// while "/ab" is not under "/a" and comes back unchanged.
        /// </summary>
        string Translate(string path, IEnumerable<(string from, string to)> pairs)
        {
            lock (sync)
                foreach (var (from, to) in pairs.OrderByDescending(p => p.from.Length).ToList())
                    if (Under(path, from)) return to + path.Substring(from.Length);
            return path;
        }

        /// <summary>
        /// True when path equals folder or lies below it at a '/' boundary; a trailing '/' on
        /// folder is ignored, so folder "/" matches every path that starts with '/'.
        /// </summary>
        static bool Under(string path, string folder) => path == folder || path.StartsWith(folder.TrimEnd('/') + "/", StringComparison.Ordinal);

        /// <summary>The file system mounted deepest above path, and path as that file system sees it.</summary>
        (IFileSystem fs, string rest) Route(string path)
        {
            // Longest key first picks the deepest mount. Example: with mounts "/m" and "/m/d",
            // path "/m/d/x" gives the "/m/d" file system and "/x", and path "/m" itself gives "/".
            // (null, null) means no mount covers the path.
            lock (sync)
                foreach (var m in mounts.Keys.OrderByDescending(k => k.Length))
                    if (Under(path, m)) return (mounts[m], "/" + path.Substring(m.Length).TrimStart('/'));
            return (null, null);
        }

        /// <summary>The mount folders directly inside path.</summary>
        List<string> ChildFolders(string path)
        {
            // Both mount keys and display-name keys count. The first segment below path is kept
            // and duplicates are removed, so "/a/b" and "/a/c/d" under "/a" give "/a/b" and
            // "/a/c". An empty path is treated as "/".
            lock (sync)
                return mounts.Keys.Concat(displayNames.Keys).Where(m => m != path && Under(m, path == "" ? "/" : path))
                    .Select(m => Entries.Join(path, m.Substring(path.TrimEnd('/').Length + 1).Split('/')[0])).Distinct().ToList();
        }

        IFileSystem Served(string path)
        {
            var (fs, _) = Route(path);
            return fs ?? throw new FileNotFoundException(path);
        }

        public FSharpAsync<Tuple<bool, bool>> EntryMaybeExists(string path)
        {
            // The root, any path with mounts below it, and any path that has a display name count
            // as folders without asking a file system, so "/a" exists when only "/a/b" is mounted.
            if (path == "" || path == "/" || ChildFolders(path).Count > 0 || displayNames.ContainsKey(path)) return Entries.Of(() => Tuple.Create(true, false));
            var (fs, rest) = Route(path);
            return fs == null ? Entries.Of(() => Tuple.Create(false, false)) : fs.EntryMaybeExists(rest);
        }

        public FSharpAsync<EntryMetadata> GetFileMetadata(string path)
        {
            var (fs, rest) = Route(path);
            // An unmounted path fails with FileNotFoundException only when the async runs.
            return fs == null ? Entries.Of<EntryMetadata>(() => throw new FileNotFoundException(path)) : fs.GetFileMetadata(rest);
        }

        public IAsyncEnumerable EnumerateEntries(string path, FSharpOption<string> search, FSharpOption<int> skip, FSharpOption<int> take,
            FSharpOption<string> sortBy, FSharpOption<bool> descending)
        {
            // Mount folders under path come first, as size-0 entries, ahead of whatever listing
            // the serving file system returns.
            var folders = ChildFolders(path).Select(f => Tuple.Create(f, new EntryMetadata(0L)));
            var (fs, rest) = Route(path);
            if (fs == null) return Entries.shape(folders, search, skip, take, sortBy, descending);
            // prefix is path minus the part the mount sees: "/m/sub" with rest "/sub" gives "/m",
            // and "/m" with rest "/" also gives "/m". It is put back in front of each entry the
            // file system returns.
            var prefix = path.Substring(0, path.Length - rest.TrimEnd('/').Length).TrimEnd('/');
            return AsyncSeq.append(AsyncSeq.ofSeq(folders.ToList()),
                AsyncSeq.map(FuncConvert.FromFunc<Tuple<string, EntryMetadata>, Tuple<string, EntryMetadata>>(e => Tuple.Create(prefix + e.Item1, e.Item2)),
                    fs.EnumerateEntries(rest, search, skip, take, sortBy, descending)));
        }

        /// <summary>
        /// Unlike the other methods, an unmounted path makes Served throw FileNotFoundException at
        /// once, before any async is returned.
        /// </summary>
        public FSharpAsync<IStream> OpenFile(string path) { var (fs, rest) = Route(path); return (fs ?? Served(path)).OpenFile(rest); }

        public FSharpAsync<Unit> MoveFile(string oldPath, string newPath)
        {
            var (fs, rest) = Route(oldPath);
            var (target, newRest) = Route(newPath);
            // Both paths must route to the same file system instance; a move across mounts, or
            // from an unmounted path, fails with IOException when the async runs.
            if (fs == null || fs != target) return Entries.Of<Unit>(() => throw new IOException($"Cannot move {oldPath} to {newPath}"));
            return fs.MoveFile(rest, newRest);
        }

        /// <summary>
        /// An unmounted path gives false instead of failing.
        /// </summary>
        public FSharpAsync<bool> CreateFile(string path) { var (fs, rest) = Route(path); return fs == null ? Entries.Of(() => false) : fs.CreateFile(rest); }

        public FSharpAsync<bool> FileExists(string path) { var (fs, rest) = Route(path); return fs == null ? Entries.Of(() => false) : fs.FileExists(rest); }
    }
}

namespace FileQuickie
{
    using FileQuickie.Dependencies;

    public static class FileSystem
    {
        /// <summary>The file system of a local folder; changed runs after a file is created or moved.</summary>
        public static IFileSystem FS(string root, FSharpFunc<Unit, Unit> changed) => new Local(root, changed);

        sealed class Local(string root, FSharpFunc<Unit, Unit> changed) : IFileSystem
        {
            /// <summary>
            /// The leading '/' is trimmed because Path.Combine returns its second argument alone
            /// when that argument is rooted, which would drop root.
            /// </summary>
            string Full(string path) => Path.Combine(root, path.TrimStart('/'));

            public FSharpAsync<Tuple<bool, bool>> EntryMaybeExists(string path) => Entries.Of(() => Tuple.Create(Directory.Exists(Full(path)), File.Exists(Full(path))));

            /// <summary>
            /// FileInfo.Length throws FileNotFoundException for a missing file when the async runs.
            /// </summary>
            public FSharpAsync<EntryMetadata> GetFileMetadata(string path) => Entries.Of(() => new EntryMetadata(new FileInfo(Full(path)).Length));

            /// <summary>
            /// Entry paths are built from the requested path, not the disk path, so they stay in
            /// this file system's own '/' terms; folders get size 0.
            /// </summary>
            public IAsyncEnumerable EnumerateEntries(string path, FSharpOption<string> search, FSharpOption<int> skip, FSharpOption<int> take,
                FSharpOption<string> sortBy, FSharpOption<bool> descending) =>
                Entries.shape(new DirectoryInfo(Full(path)).EnumerateFileSystemInfos().Select(i =>
                    Tuple.Create(Entries.Join(path, i.Name), new EntryMetadata(i is FileInfo f ? f.Length : 0L))), search, skip, take, sortBy, descending);

            /// <summary>
            /// FileMode.Open needs the file to exist; the stream is read-write and lets other
            /// openers read and write as well.
            /// </summary>
            public FSharpAsync<IStream> OpenFile(string path) => Entries.Of<IStream>(() =>
                new StreamExtensions.SystemStreamStream(new FileStream(Full(path), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite), FSharpOption<string>.Some(Full(path))));

            /// <summary>
            /// changed runs only after File.Move succeeds, and File.Move fails when the target
            /// already exists.
            /// </summary>
            public FSharpAsync<Unit> MoveFile(string oldPath, string newPath) => Entries.Of<Unit>(() => { File.Move(Full(oldPath), Full(newPath)); return changed.Invoke(null); });

            /// <summary>
            /// File.Create empties an existing file. The handle is closed at once, and the result
            /// is true whenever nothing throws.
            /// </summary>
            public FSharpAsync<bool> CreateFile(string path) => Entries.Of(() => { File.Create(Full(path)).Dispose(); changed.Invoke(null); return true; });

            public FSharpAsync<bool> FileExists(string path) => Entries.Of(() => File.Exists(Full(path)));
        }
    }
}
