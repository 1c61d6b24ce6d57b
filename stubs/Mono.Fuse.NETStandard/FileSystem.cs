// A stand-in for the Mono.Fuse.NETStandard package, with only what 002_Service uses: a FileSystem base
// class whose On* methods a subclass overrides, mounted for real through libfuse 2's high-level API
// (libfuse.so.2 from Debian's libfuse2; Stop needs fusermount from package fuse). 64-bit Linux only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Mono.Unix.Native;

namespace Mono.Fuse.NETStandard
{
    public class DirectoryEntry
    {
        public DirectoryEntry(string name) => Name = name;
        public string Name { get; }
    }

    public class OpenedPathInfo
    {
        // fuse_file_info.fh: set it in OnOpenHandle, and every later call on that open file gets it back.
        public IntPtr Handle { get; set; }
    }

    public abstract class FileSystem : IDisposable
    {
        public string MountPoint { get; set; }

        public virtual Errno OnGetPathStatus(string path, out Stat stat) { stat = default; return Errno.ENOSYS; }
        public virtual Errno OnGetHandleStatus(string path, OpenedPathInfo info, out Stat stat) { stat = default; return Errno.ENOSYS; }
        public virtual Errno OnReadDirectory(string path, OpenedPathInfo info, out IEnumerable<DirectoryEntry> paths) { paths = null; return Errno.ENOSYS; }
        public virtual Errno OnCreateSpecialFile(string path, FilePermissions mode, ulong rdev) => Errno.ENOSYS;
        public virtual Errno OnRenamePath(string oldPath, string newPath) => Errno.ENOSYS;
        public virtual Errno OnTruncateFile(string path, long length) => Errno.ENOSYS;
        public virtual Errno OnTruncateHandle(string path, OpenedPathInfo info, long length) => Errno.ENOSYS;
        public virtual Errno OnOpenHandle(string path, OpenedPathInfo info) => Errno.ENOSYS;
        public virtual Errno OnReadHandle(string path, OpenedPathInfo info, byte[] buffer, long offset, out int bytesRead) { bytesRead = 0; return Errno.ENOSYS; }
        public virtual Errno OnWriteHandle(string path, OpenedPathInfo info, byte[] buffer, long offset, out int bytesWritten) { bytesWritten = 0; return Errno.ENOSYS; }
        public virtual Errno OnFlushHandle(string path, OpenedPathInfo info) => Errno.ENOSYS;
        public virtual Errno OnReleaseHandle(string path, OpenedPathInfo info) => Errno.ENOSYS;

        volatile bool mounted;

        // Mounts MountPoint and serves it on libfuse's worker threads; blocks until it is unmounted
        // (by Stop or from outside). Throws NotSupportedException when the mount fails.
        public void Start()
        {
            var keep = new List<Delegate>();
            var ops = Marshal.AllocHGlobal(OpsSize);
            Marshal.Copy(new byte[OpsSize], 0, ops, OpsSize);
            // Only overridden methods fill their slot: an empty slot lets libfuse use its own fallback
            // (fgetattr -> getattr, ftruncate -> truncate, create -> mknod + open, open/release -> 0).
            void Set(int slot, string method, Delegate d)
            {
                if (GetType().GetMethod(method).DeclaringType == typeof(FileSystem)) return;
                keep.Add(d);
                Marshal.WriteIntPtr(ops, slot * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(d));
            }
            Set(0, nameof(OnGetPathStatus), new Op2((p, st) => Guard(() => ToStat(OnGetPathStatus(S(p), out var s), s, st))));
            Set(3, nameof(OnCreateSpecialFile), new Mknod((p, mode, rdev) => Guard(() => Result(OnCreateSpecialFile(S(p), NativeConvert.ToFilePermissions(mode), rdev)))));
            Set(8, nameof(OnRenamePath), new Op2((p, q) => Guard(() => Result(OnRenamePath(S(p), S(q))))));
            Set(12, nameof(OnTruncateFile), new OpLength((p, n, _) => // truncate has no fi: the third argument is unused
                Guard(() => Result(OnTruncateFile(S(p), n)))));
            Set(14, nameof(OnOpenHandle), new Op2((p, fi) => Guard(() =>
            {
                var info = Info(fi);
                var e = OnOpenHandle(S(p), info);
                Marshal.WriteIntPtr(fi, FhOffset, info.Handle);
                return Result(e);
            })));
            Set(15, nameof(OnReadHandle), new Op5((p, buf, size, off, fi) => Guard(() =>
            {
                var b = new byte[(int)size];
                var e = OnReadHandle(S(p), Info(fi), b, off, out var n);
                if (e != 0) return Result(e);
                Marshal.Copy(b, 0, buf, n);
                return n;
            })));
            Set(16, nameof(OnWriteHandle), new Op5((p, buf, size, off, fi) => Guard(() =>
            {
                var b = new byte[(int)size];
                Marshal.Copy(buf, b, 0, b.Length);
                var e = OnWriteHandle(S(p), Info(fi), b, off, out var n);
                return e != 0 ? Result(e) : n;
            })));
            Set(18, nameof(OnFlushHandle), new Op2((p, fi) => Guard(() => Result(OnFlushHandle(S(p), Info(fi))))));
            Set(19, nameof(OnReleaseHandle), new Op2((p, fi) => Guard(() => Result(OnReleaseHandle(S(p), Info(fi))))));
            Set(26, nameof(OnReadDirectory), new Op5((p, buf, filler, _, fi) => Guard(() =>
            {
                var e = OnReadDirectory(S(p), Info(fi), out var entries);
                if (e != 0) return Result(e);
                var fill = Marshal.GetDelegateForFunctionPointer<Filler>(filler);
                foreach (var entry in entries)
                    fill(buf, entry.Name, IntPtr.Zero, 0);
                return 0;
            })));
            Set(33, nameof(OnTruncateHandle), new OpLength((p, n, fi) => Guard(() => Result(OnTruncateHandle(S(p), Info(fi), n)))));
            Set(34, nameof(OnGetHandleStatus), new Op3((p, st, fi) => Guard(() => ToStat(OnGetHandleStatus(S(p), Info(fi), out var s), s, st))));

            // libfuse wants argc == 1 (a program name, no options); it parses this into a copy of its own.
            var name = Marshal.StringToCoTaskMemUTF8(nameof(FileSystem));
            var argv = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(argv, name);
            Marshal.WriteIntPtr(argv, IntPtr.Size, IntPtr.Zero);
            var args = new FuseArgs { argc = 1, argv = argv };
            var ch = fuse_mount(MountPoint, ref args);
            var fuse = ch == IntPtr.Zero ? IntPtr.Zero : fuse_new(ch, ref args, ops, (IntPtr)OpsSize, IntPtr.Zero); // copies ops
            fuse_opt_free_args(ref args);
            Marshal.FreeHGlobal(ops);
            Marshal.FreeHGlobal(argv);
            Marshal.FreeCoTaskMem(name);
            if (ch == IntPtr.Zero) throw new NotSupportedException($"Unable to mount {MountPoint}");
            mounted = true;
            try
            {
                if (fuse == IntPtr.Zero) throw new NotSupportedException($"Unable to start FUSE on {MountPoint}");
                fuse_loop_mt(fuse);
            }
            finally
            {
                mounted = false;
                fuse_unmount(MountPoint, ch);
                if (fuse != IntPtr.Zero) fuse_destroy(fuse);
                GC.KeepAlive(keep);
            }
        }

        // Lazy unmount: the mount leaves the tree at once, and Start returns as soon as no file under
        // it is still open.
        public void Stop()
        {
            if (!mounted) return;
            using var p = Process.Start("fusermount", new[] { "-u", "-z", MountPoint });
            p.WaitForExit();
        }

        public void Dispose() => Stop();

        const int OpsSize = 45 * 8, FhOffset = 24; // sizeof(struct fuse_operations), offsetof(fuse_file_info, fh)

        static string S(IntPtr p) => Marshal.PtrToStringUTF8(p);
        static OpenedPathInfo Info(IntPtr fi) => new OpenedPathInfo { Handle = fi == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(fi, FhOffset) };
        static int Result(Errno e) => e == 0 ? 0 : -NativeConvert.FromErrno(e);
        static int ToStat(Errno e, Stat s, IntPtr buf) => e != 0 ? Result(e) : NativeConvert.TryCopy(ref s, buf) ? 0 : Result(Errno.EIO);

        // An exception must not cross into libfuse's thread: it is logged and reported as EIO.
        static int Guard(Func<int> f)
        {
            try { return f(); }
            catch (Exception e) { Console.Error.WriteLine(e); return Result(Errno.EIO); }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FuseArgs { public int argc; public IntPtr argv; public int allocated; }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Op2(IntPtr path, IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Op3(IntPtr path, IntPtr a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Op5(IntPtr path, IntPtr a, IntPtr b, long offset, IntPtr fi);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OpLength(IntPtr path, long length, IntPtr fi);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Mknod(IntPtr path, uint mode, ulong rdev);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Filler(IntPtr buf, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr stat, long offset);

        const string Lib = "libfuse.so.2";
        [DllImport(Lib)] static extern IntPtr fuse_mount([MarshalAs(UnmanagedType.LPUTF8Str)] string mountpoint, ref FuseArgs args);
        [DllImport(Lib)] static extern void fuse_unmount([MarshalAs(UnmanagedType.LPUTF8Str)] string mountpoint, IntPtr ch);
        [DllImport("libc.so.6")] static extern IntPtr dlvsym(IntPtr handle, string symbol, string version);
        // libfuse.so.2 also exports an old unversioned fuse_new, which is what a plain dlsym finds.
        static readonly FuseNew fuse_new = Marshal.GetDelegateForFunctionPointer<FuseNew>(dlvsym(NativeLibrary.Load(Lib), "fuse_new", "FUSE_2.6"));
        delegate IntPtr FuseNew(IntPtr ch, ref FuseArgs args, IntPtr ops, IntPtr opSize, IntPtr userData);
        [DllImport(Lib)] static extern int fuse_loop_mt(IntPtr fuse);
        [DllImport(Lib)] static extern void fuse_destroy(IntPtr fuse);
        [DllImport(Lib)] static extern void fuse_opt_free_args(ref FuseArgs args);
    }
}
