// A stand-in for the Cloudtoid.Interprocess package, with only what 002_Service uses: named queues
// between processes. Each queue is a file in the temp folder, mapped into memory by every publisher and
// subscriber: a 16-byte header (bytes consumed, bytes written; both only grow) and then a ring buffer of
// Capacity bytes holding messages as a 4-byte length and the payload. An flock on the file guards every
// change, so each message goes to exactly one subscriber, in order. Dequeue polls until one is there.
// Not wire-compatible with the real package. 64-bit Linux only.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Cloudtoid.Interprocess
{
    public sealed class QueueOptions
    {
        public QueueOptions(string queueName, long capacity) { QueueName = queueName; Capacity = capacity; }
        public string QueueName { get; }
        public long Capacity { get; }
    }

    public interface IPublisher : IDisposable
    {
        bool TryEnqueue(ReadOnlySpan<byte> message);
    }

    public interface ISubscriber : IDisposable
    {
        ReadOnlyMemory<byte> Dequeue(CancellationToken cancellation);
    }

    public class QueueFactory
    {
        public IPublisher CreatePublisher(QueueOptions options) => new Queue(options);
        public ISubscriber CreateSubscriber(QueueOptions options) => new Queue(options);
    }

    sealed unsafe class Queue : IPublisher, ISubscriber
    {
        const int Header = 16;
        readonly long capacity;
        readonly int fd;
        readonly FileStream file;
        readonly MemoryMappedFile map;
        readonly MemoryMappedViewAccessor view;
        readonly byte* mem;
        bool disposed;

        long* Head => (long*)mem;
        long* Tail => (long*)mem + 1;

        internal Queue(QueueOptions options)
        {
            capacity = options.Capacity;
            // Opened through libc, not FileStream: .NET puts its own flock on files it opens, which would
            // clash with the one taken here.
            fd = open(Path.Combine(Path.GetTempPath(), options.QueueName + ".queue"), 2 | 0x40 /* O_RDWR | O_CREAT */, 438 /* 0666 */);
            if (fd < 0) throw new IOException($"Cannot open queue {options.QueueName}: errno {Marshal.GetLastPInvokeError()}");
            file = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite);
            Lock();
            try { if (file.Length < Header + capacity) file.SetLength(Header + capacity); }
            finally { Unlock(); }
            map = MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
            view = map.CreateViewAccessor();
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref mem);
            mem += view.PointerOffset;
        }

        public bool TryEnqueue(ReadOnlySpan<byte> message)
        {
            lock (this)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                Lock();
                try
                {
                    long tail = *Tail, size = 4 + message.Length;
                    if (tail + size - *Head > capacity) return false;
                    int length = message.Length;
                    Write(tail, new ReadOnlySpan<byte>(&length, 4));
                    Write(tail + 4, message);
                    Volatile.Write(ref *Tail, tail + size);
                    return true;
                }
                finally { Unlock(); }
            }
        }

        bool TryDequeue(CancellationToken cancellation, out ReadOnlyMemory<byte> message)
        {
            cancellation.ThrowIfCancellationRequested();
            message = default;
            lock (this)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (Volatile.Read(ref *Head) == Volatile.Read(ref *Tail)) return false; // empty: no flock needed
                Lock();
                try
                {
                    long head = *Head;
                    if (head == *Tail) return false;
                    int length;
                    Read(head, new Span<byte>(&length, 4));
                    var bytes = new byte[length];
                    Read(head + 4, bytes);
                    Volatile.Write(ref *Head, head + 4 + length);
                    message = bytes;
                    return true;
                }
                finally { Unlock(); }
            }
        }

        public ReadOnlyMemory<byte> Dequeue(CancellationToken cancellation)
        {
            for (var spins = 0; ; spins++)
            {
                if (TryDequeue(cancellation, out var message)) return message;
                if (spins < 100) Thread.Yield(); else Thread.Sleep(1);
            }
        }

        // Ring-buffer copies: position is a running byte count, wrapped onto the data area.
        void Write(long position, ReadOnlySpan<byte> source)
        {
            int at = (int)(position % capacity), first = (int)Math.Min(source.Length, capacity - at);
            source[..first].CopyTo(new Span<byte>(mem + Header + at, first));
            source[first..].CopyTo(new Span<byte>(mem + Header, source.Length - first));
        }

        void Read(long position, Span<byte> target)
        {
            int at = (int)(position % capacity), first = (int)Math.Min(target.Length, capacity - at);
            new Span<byte>(mem + Header + at, first).CopyTo(target);
            new Span<byte>(mem + Header, target.Length - first).CopyTo(target[first..]);
        }

        void Lock() { if (flock(fd, 2 /* LOCK_EX */) != 0) throw new IOException($"flock failed: errno {Marshal.GetLastPInvokeError()}"); }
        void Unlock() => flock(fd, 8 /* LOCK_UN */);

        public void Dispose()
        {
            lock (this)
            {
                if (disposed) return;
                disposed = true;
                view.SafeMemoryMappedViewHandle.ReleasePointer();
                view.Dispose();
                map.Dispose();
                file.Dispose();
            }
        }

        [DllImport("libc.so.6", SetLastError = true)] static extern int open(string path, int flags, int mode);
        [DllImport("libc.so.6", SetLastError = true)] static extern int flock(int fd, int operation);
    }
}
