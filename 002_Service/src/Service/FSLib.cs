/*
 * Exposes the core's virtual file system as a FUSE mount. Each kernel request arrives on an
 * override of FileQuickieFileSystem, has its path passed through fileNameCleaner, and becomes a
 * blocking call on coreClient.Model.VFS. Memory caches keep existence checks and directory
 * listings for Config.CONTENT_PATHS_CACHE, and create and rename drop the affected entries. Open
 * handles map random ids to a Context that holds the path and a way to open its stream; read,
 * write, flush and truncate use that Context when the id is known, and otherwise open a
 * short-lived stream. FileQuickieService runs the core worker as a hosted background task, and
 * AsyncBoxer turns a typed F# async into one yielding object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static FileQuickie.CoreTypes;
using FileQuickie.Dependencies;
using static FileQuickie.Streams;
using FSharp.Control;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Shared;
using static ServiceHelper;
using Config = FileQuickie.Config;

namespace Service
{
    public class FileQuickieFileSystem : FileSystem
    {
        internal ICoreClient<CoreModel, CoreMsg> coreClient;
        /// <summary>
        /// Open handles keyed by the id given out in OnOpenHandle and removed in OnReleaseHandle.
        /// It is a concurrent map, so the open, release, read, write, flush and truncate overrides
        /// can use it from different threads without an outer lock.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Context> handles;
        /// <summary>
        /// Used only to draw handle ids, and every draw is taken under a lock on this object
        /// because Random is not thread-safe.
        /// </summary>
        internal Random random;
        /// <summary>
        /// All three are keyed by cleaned path: existence answers as a pair of flags, listings as
        /// entry arrays. cacheInfoProvider is never filled in this class and is only cleared, in
        /// OnCreateSpecialFile.
        /// </summary>
        internal MemoryCache cacheEntryExistsProvider, cacheInfoProvider, cacheListProvider;

        public FileQuickieFileSystem(ICoreClient<CoreModel, CoreMsg> coreClient)
        {
            this.coreClient = coreClient;
            handles = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Context>();
            random = new Random();
            cacheEntryExistsProvider = new MemoryCache(new MemoryCacheOptions());
            cacheInfoProvider = new MemoryCache(new MemoryCacheOptions());
            cacheListProvider = new MemoryCache(new MemoryCacheOptions());
            MountPoint = "/mnt/albevex";
        }

        /// <summary>Mounts at MountPoint, made if missing, and serves it on a thread of its own until Dispose unmounts it.</summary>
        public void Mount()
        {
            Directory.CreateDirectory(MountPoint);
            // Start blocks for as long as the file system is served, so it gets a long-running
            // task instead of a pool thread. A fault is only written to the console and never
            // reaches the caller of Mount.
            Task.Factory.StartNew(Start, TaskCreationOptions.LongRunning)
                .ContinueWith(t => Console.WriteLine($"Mount failed: {t.Exception.InnerException.Message}"), TaskContinuationOptions.OnlyOnFaulted);
        }

        public override Errno OnGetPathStatus(string path, out Mono.Unix.Native.Stat stBuf)
        {
            path = fileNameCleaner(coreClient.Model, path);
            // The result is cached per cleaned path, so the lookup below reaches the store only
            // once for each key still held in the cache; like listings, it expires, since peers come and go.
            var v = FSharpAsync.RunSynchronously(
                FSharpAsync.AwaitTask(cacheEntryExistsProvider.GetOrCreateAsync<Tuple<bool, bool>>(path, entry =>
                {
                    entry.AbsoluteExpirationRelativeToNow = Config.CONTENT_PATHS_CACHE;
                    return FSharpAsync.StartAsTask(((IFileSystem)coreClient.Model.VFS).EntryMaybeExists(path), null, null);
                })),
                null, null);
            // The first flag reports a directory and takes precedence. The second flag alone
            // reports a regular file, and both false gives ENOENT.
            var (entryExists, isFile) = v;
            if (entryExists)
            {
                stBuf = new Mono.Unix.Native.Stat();
                // Every entry gets mode 0777. Directories report a link count of 2 and no size.
                stBuf.st_mode = Mono.Unix.Native.FilePermissions.S_IFDIR | Mono.Unix.Native.NativeConvert.FromOctalPermissionString("0777");
                stBuf.st_nlink = (ulong)2;
                return 0;
            }
            else if (isFile)
            {
                // The size is fetched uncached on each call, so a file stat costs one metadata
                // lookup even when the existence answer came from the cache.
                var fileMetaData = FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).GetFileMetadata(path), null, null);
                stBuf = new Mono.Unix.Native.Stat();
                stBuf.st_mode = Mono.Unix.Native.FilePermissions.S_IFREG | Mono.Unix.Native.NativeConvert.FromOctalPermissionString("0777");
                stBuf.st_nlink = (ulong)1;
                stBuf.st_size = fileMetaData.Size;
                return 0;
            }
            else
            {
                stBuf = default;
                return Mono.Unix.Native.Errno.ENOENT;
            }
        }

        public override Errno OnReadDirectory(string path, OpenedPathInfo fi, out IEnumerable<DirectoryEntry> paths)
        {
            Console.WriteLine($"Open {path}");
            var files = new List<DirectoryEntry>();
            paths = files;
            Task<Tuple<string, EntryMetadata>[]> array;
            // The root listing is fetched fresh on every call and never cached, so unlike
            // subfolder listings it cannot be up to CONTENT_PATHS_CACHE out of date.
            if (string.Equals(path, "") || string.Equals(path, "/"))
            {
                array = FSharpAsync.StartImmediateAsTask(
                    AsyncSeq.toArrayAsync(((IFileSystem)coreClient.Model.VFS).EnumerateEntries(fileNameCleaner(coreClient.Model, path), null, null, null, null, null)),
                    null);
            }
            else
            {
                // Other folders are cached by cleaned path. The factory, which cleans the path
                // again, runs only on a cache miss.
                array = cacheListProvider.GetOrCreateAsync<Tuple<string, EntryMetadata>[]>(fileNameCleaner(coreClient.Model, path), e =>
                {
                    e.AbsoluteExpirationRelativeToNow = Config.CONTENT_PATHS_CACHE;
                    return FSharpAsync.StartImmediateAsTask(
                        AsyncSeq.toArrayAsync(((IFileSystem)coreClient.Model.VFS).EnumerateEntries(fileNameCleaner(coreClient.Model, path), null, null, null, null, null)),
                        null);
                });
            }
            var result = FSharpAsync.RunSynchronously(FSharpAsync.AwaitTask(array), null, null);

            if (result == null)
                throw new ArgumentNullException("array");
            // Entry metadata is discarded; only a name derived from the mount-normalized entry
            // path is returned for each entry.
            foreach (var (entryName, _) in result)
                files.Add(new DirectoryEntry(Config.nameFromPath(coreClient.Model.VFS.GetMountNormalizedPath(entryName))));
            // An empty listing is an empty directory: no entries, and no error.
            return 0;
        }

        public override Errno OnOpenHandle(string path, OpenedPathInfo fi)
        {
            Console.WriteLine($"Opening {path}");
            path = fileNameCleaner(coreClient.Model, path);
            // The handle keeps the file's streams (one a thread) until it is released.
            var file = path;
            // Ids start at 1, so zero is never handed out as a handle.
            lock (random) fi.Handle = (IntPtr)random.NextInt64(1, long.MaxValue);
            // Opening the file is deferred: streamBuilder runs OpenFile only when it is invoked,
            // not here.
            handles[fi.Handle] = new Context
            {
                filePath = file, streamsByThread = new Dictionary<int, IStream>(),
                streamBuilder = FuncConvert.FromFunc<Unit, IStream>(_ => FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).OpenFile(file), null, null))
            };
            // Open does no lookup of its own, so it returns success whatever the path.
            return 0;
        }

        public override Errno OnReleaseHandle(string path, OpenedPathInfo fi)
        {
            // An unknown id is skipped and still returns 0, so releasing the same handle twice
            // succeeds both times.
            if (handles.TryRemove(fi.Handle, out var ctxt))
                ((IDisposable)ctxt).Dispose();
            return 0;
        }

        public override Errno OnReadHandle(string path, OpenedPathInfo fi, byte[] buffer,
                   long offset, out int bytesWritten)
        {
            Console.WriteLine($"Reading {path}");
            Console.WriteLine($"Reading: {fi.Handle}");
            IStream stream = null;
            bool dispose = false;
            Context ctxt = null;
            // A known handle reuses its Context's stream, which stays open for later calls.
            // Otherwise a stream is opened for this one read and disposed right after it.
            if (handles.TryGetValue(fi.Handle, out ctxt))
            {
                stream = ctxt.Stream;
                dispose = false;
            }
            else
            {
                stream = FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).OpenFile(fileNameCleaner(coreClient.Model, path)), null, null);
                dispose = true;
            }

            // Position is set before every read, so any offset works on a shared stream; for
            // example, offset 8192 with a 4096-byte buffer reads at most bytes 8192 to 12287.
            stream.Position = offset;
            var x = FSharpAsync.RunSynchronously(stream.ReadAsync(buffer, 0, buffer.Length), null, null);
            if (dispose)
                ((IDisposable)stream).Dispose();
            Console.WriteLine($"Read {path}");
            // The count from ReadAsync is passed back as is, so fewer bytes than the buffer holds,
            // or 0 at end of file, is still reported as success.
            bytesWritten = x;
            return 0;
        }

        public override Errno OnRenamePath(string oldPath, string newPath)
        {
            var (from, to) = (fileNameCleaner(coreClient.Model, oldPath), fileNameCleaner(coreClient.Model, newPath));
            var result = FSharpAsync.RunSynchronously(
                FSharpAsync.Catch(((IFileSystem)coreClient.Model.VFS).MoveFile(from, to)),
                null, null);
            // As after a create, both names and both folders' listings are looked up afresh.
            foreach (var p in new[] { from, to })
            {
                cacheEntryExistsProvider.Remove(p);
                // The listing key is the parent's full path; for example, renaming /a/x to /b/y
                // clears the listings for /a and /b.
                cacheListProvider.Remove(new FileInfo(p).Directory.FullName);
            }
            // Catch turns any failure of MoveFile into the second choice, which is reported as
            // ENOENT whatever the cause. The caches above are cleared on both outcomes.
            return result.IsChoice1Of2 ? 0 : Errno.ENOENT;
        }

        public override Errno OnWriteHandle(string path, OpenedPathInfo fi, byte[] buffer, long offset, out int bytesRead)
        {
            Console.WriteLine($"Writing file {path}");
            Console.WriteLine($"Writing: {fi.Handle}");
            IStream stream = null;
            bool dispose = false;
            Context ctxt = null;
            // The stream is chosen as in the read path: the handle's kept stream, or a temporary
            // one that is disposed after this write.
            if (handles.TryGetValue(fi.Handle, out ctxt))
            {
                stream = ctxt.Stream;
                dispose = false;
            }
            else
            {
                stream = FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).OpenFile(fileNameCleaner(coreClient.Model, path)), null, null);
                dispose = true;
            }

            stream.Position = offset;
            FSharpAsync.RunSynchronously(stream.WriteAsync(buffer, 0, buffer.Length), null, null);
            if (dispose)
                ((IDisposable)stream).Dispose();
            Console.WriteLine($"Read {path}");
            // The whole buffer is reported as written once WriteAsync completes; bytesRead carries
            // that count despite its name.
            bytesRead = buffer.Length;
            return 0;
        }

        public override Errno OnCreateSpecialFile(string path, Mono.Unix.Native.FilePermissions mode, ulong rdev)
        {
            Console.WriteLine($"Creating file: {path} {mode}");

            path = fileNameCleaner(coreClient.Model, path);
            // Only the path is used. Mode and rdev are just logged, and CreateFile's result is
            // discarded, so this returns 0 unless the call throws.
            FSharpAsync.RunSynchronously(FSharpAsync.Ignore(((IFileSystem)coreClient.Model.VFS).CreateFile(path)), null, null);
            //Reset all of the caches for the parent directory.
            cacheEntryExistsProvider.Remove(path);
            cacheInfoProvider.Remove(path);
            cacheListProvider.Remove(new FileInfo(path).Directory.FullName);

            return 0;
        }

        public override Errno OnGetHandleStatus(string file, OpenedPathInfo info, out Mono.Unix.Native.Stat stBuf)
        {
            Console.WriteLine($"Get status for {file}");

            var path = fileNameCleaner(coreClient.Model, file);
            // The handle is not consulted. Status comes from a fresh metadata lookup by path and
            // is always reported as a regular file with mode 0777.
            var fileMetaData = FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).GetFileMetadata(path), null, null);

            stBuf = new Mono.Unix.Native.Stat();
            stBuf.st_mode = Mono.Unix.Native.FilePermissions.S_IFREG | Mono.Unix.Native.NativeConvert.FromOctalPermissionString("0777");
            stBuf.st_nlink = (ulong)1;
            stBuf.st_size = fileMetaData.Size;
            return 0;
        }

        public override Errno OnFlushHandle(string file, OpenedPathInfo info)
        {
            //Flush streams to the underlying system.

            Console.WriteLine($"Flushing: {info.Handle}");

            Context ctxt = null;
            // Only streams kept for a handle are flushed, every thread's, since writes may have come
            // on any; temporary streams are already disposed by the time a flush arrives.
            if (handles.TryGetValue(info.Handle, out ctxt))
                lock (ctxt.streamsByThread)
                    foreach (var stream in ctxt.streamsByThread.Values)
                        FSharpAsync.RunSynchronously(stream.FlushAsync(), null, null);
            return 0;
        }

        public override Errno OnTruncateFile(string file, long length)
        {
            Console.WriteLine($"Truncating file {file}");
            // A fresh stream is opened only for the resize and closed at once, so no handle's
            // stream is touched.
            var stream = FSharpAsync.RunSynchronously(((IFileSystem)coreClient.Model.VFS).OpenFile(fileNameCleaner(coreClient.Model, file)), null, null);
            FSharpAsync.RunSynchronously(stream.SetLengthAsync(length), null, null);
            stream.Close();
            return 0;
        }

        public override Errno OnTruncateHandle(string file, OpenedPathInfo info, long length)
        {
            Console.WriteLine($"Truncating handle {file}");
            Context ctxt = null;
            // With a known handle the resize goes through its kept stream; otherwise it falls back
            // to the path-based truncate.
            if (handles.TryGetValue(info.Handle, out ctxt))
            {
                FSharpAsync.RunSynchronously(ctxt.Stream.SetLengthAsync(length), null, null);
                return 0;
            }
            else
                return OnTruncateFile(file, length);
        }
    }

    /// <summary>
    /// Lets asyncs with different result types be handled through the single type
    /// FSharpAsync&lt;object&gt;.
    /// </summary>
    public class AsyncBoxer
    {
        /// <summary>
        /// Delay keeps t from starting until the returned async is run. Bind then waits for t and
        /// Return boxes its result, so an int result comes back as a boxed object.
        /// </summary>
        public static FSharpAsync<object> Box<T>(FSharpAsync<T> t)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            return builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<object>>(_ =>
                builder.Bind(t, FuncConvert.FromFunc<T, FSharpAsync<object>>(r => builder.Return<object>(r)))));
        }
    }

    public class FileQuickieService : BackgroundService
    {
        /// <summary>
        /// The core, the IPC server and the mount run as long as this task does. Once the token
        /// is cancelled the core is stopped and the task ends as cancelled.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken ct)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay uses the worker instance as the function to run, and ct is passed to
            // StartAsTask as the cancellation token for the whole async.
            return FSharpAsync.StartAsTask(builder.Delay(Bridge.CoreHelpers.QuickieServiceWorker.Instance), null, FSharpOption<CancellationToken>.Some(ct));
        }
    }
}
