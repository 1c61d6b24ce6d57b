/*
 * Tests for a stream library: a bucketed memory stream shared between accessors, a cached stream
 * that fetches only the ranges it lacks from its source, a buffered stream with a read window,
 * combined, lazy and null streams, helpers that look through wrappers or copy and read whole
 * streams, and adapters to and from System.IO streams. Each test runs the F# async operations
 * synchronously through Run, and the Read and Write helpers set the position before each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FileQuickie;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using ST = FileQuickie.Streams;

public class StreamsTests
{
    // A source that records (position, count) of every read it is asked for.
    class SourceStream : ST.SimpleMemoryStream
    {
        public readonly List<(long, int)> Reads = new();

        public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            Reads.Add((Position, count));
            return base.ReadAsync(buffer, offset, count);
        }
    }

    /// <summary>
    /// Blocks until the async completes, with no timeout and no cancellation token.
    /// </summary>
    static T Run<T>(FSharpAsync<T> a) => FSharpAsync.RunSynchronously(a, null, null);

    /// <summary>
    /// Bytes(from, count) gives consecutive values truncated to a byte; for example, Bytes(2, 3) is
    /// 2, 3, 4.
    /// </summary>
    static byte[] Bytes(int from, int count) => Enumerable.Range(from, count).Select(i => (byte)i).ToArray();

    static byte[] Read(ST.IStream s, long position, int count)
    {
        s.Position = position;
        var buffer = new byte[count];
        // Asserts that the full count came back, so a short read fails the test.
        Assert.Equal(count, Run(s.ReadAsync(buffer, 0, count)));
        return buffer;
    }

    static void Write(ST.IStream s, long position, byte[] bytes)
    {
        s.Position = position;
        Run(s.WriteAsync(bytes, 0, bytes.Length));
    }

    /// <summary>
    /// A fresh, empty memory stream with 16-byte buckets under a new id.
    /// </summary>
    static ST.IStream Memory(int bucketSize = 16) => ST.memoryStreamAccessor(bucketSize, new byte[0]).Invoke(Guid.NewGuid());

    [Fact]
    public void MemoryStreamSpansBucketsAndResizes()
    {
        // Two streams from one accessor share their data, so a write through s is read back
        // through other.
        var accessor = ST.memoryStreamAccessor(4, Bytes(0, 10));
        var s = accessor.Invoke(Guid.NewGuid());
        var other = accessor.Invoke(Guid.NewGuid());
        Assert.Equal(Bytes(2, 7), Read(s, 2, 7));
        // Six bytes written at 3 span buckets of 4 and replace bytes 3 to 8, leaving 9 as the last
        // byte.
        Write(s, 3, Bytes(100, 6));
        Assert.Equal(new byte[] { 0, 1, 2, 100, 101, 102, 103, 104, 105, 9 }, Read(other, 0, 10));
        // Growing to 11 and then writing at 12 makes the length 13; the gap bytes 10 and 11 read
        // as zero.
        Run(s.SetLengthAsync(11));
        Write(s, 12, new byte[] { 7 });
        Assert.Equal(13, other.Length);
        Assert.Equal(new byte[] { 9, 0, 0, 7 }, Read(other, 9, 4));
        // Shrinking to 5 keeps only the first five bytes.
        Run(s.SetLengthAsync(5));
        Assert.Equal(new byte[] { 0, 1, 2, 100, 101 }, Read(other, 0, 5));
    }

    [Fact]
    public void CachedStreamReadsOnlyMissingRangesFromSource()
    {
        var source = new SourceStream { Buffer = Bytes(0, 100) };
        // The cache is a fresh memory stream, and the source is the recording stream whatever the
        // id.
        var s = ST.cachedStreamAccessor(FSharpFunc<Guid, ST.IStream>.FromConverter(_ => Memory()),
            FSharpFunc<Guid, SourceStream>.FromConverter(_ => source)).Invoke(Guid.NewGuid());
        // The range list is held by reference, so later assertions see it as it is updated.
        var ranges = ((ST.CachedStream)s).SortedDownloadedRanges;
        Read(s, 10, 10);
        Read(s, 30, 10);
        // Changed after 10..20 was cached, so reading 15 back unchanged shows that the cache
        // served it.
        source.Buffer[15] = 255;
        source.Reads.Clear();
        Assert.Equal(Bytes(0, 50), Read(s, 0, 50));
        // With 10..20 and 30..40 cached, reading 0..50 asks the source only for the three gaps,
        // and the ranges merge into one covering 0 to 50.
        Assert.Equal(new[] { (0L, 10), (20L, 10), (40L, 10) }, source.Reads);
        Assert.Equal(new[] { Tuple.Create(0L, 50L) }, ranges);
        Read(s, 50, 10);
        Assert.Equal(new[] { Tuple.Create(0L, 60L) }, ranges);
        source.Reads.Clear();
        // A read that lies wholly inside the cached range makes no source reads.
        Assert.Equal(Bytes(0, 60), Read(s, 0, 60));
        Assert.Empty(source.Reads);
    }

    [Fact]
    public void BufferedStreamServesSmallReadsFromItsWindow()
    {
        var source = new SourceStream { Buffer = Bytes(0, 10000) };
        // Reading 10 bytes at 0 loads a 4096-byte window, so the next 20 bytes come from it; the
        // 5000-byte read goes to the source as one read.
        var s = new ST.BufferedStream(source);
        Assert.Equal(Bytes(0, 10), Read(s, 0, 10));
        Assert.Equal(Bytes(10, 20), Read(s, 10, 20));
        Assert.Equal(Bytes(5000, 5000), Read(s, 5000, 5000));
        Assert.Equal(new[] { (0L, 4096), (5000L, 5000) }, source.Reads);
        // A write into the window shows in the next read: 7, 7, then the original 12.
        Write(s, 10, new byte[] { 7, 7 });
        Assert.Equal(new byte[] { 7, 7, 12 }, Read(s, 10, 3));
        // A write at the source's end reaches the source and grows its buffer to 10002.
        Write(s, 10000, new byte[] { 1, 2 });
        Assert.Equal(10002, source.Buffer.Length);
    }

    [Fact]
    public void CombinedStreamReadsInputAndWritesOutputAtOnePosition()
    {
        var input = new ST.SimpleMemoryStream { Buffer = Bytes(0, 10) };
        var output = new ST.SimpleMemoryStream();
        // Output is passed first and input second. Reads come from input, while writes go to
        // output at the shared position, so writing at 3 pads output with zeros.
        var s = new ST.CombinedStream(output, input);
        Assert.Equal(Bytes(0, 3), Read(s, 0, 3));
        Run(s.WriteAsync(new byte[] { 9, 9 }, 0, 2));
        Assert.Equal(new byte[] { 0, 0, 0, 9, 9 }, output.Buffer);
        Assert.Equal(5, s.Position);
        Assert.Equal(Bytes(5, 2), Read(s, 5, 2));
    }

    [Fact]
    public void LazyStreamOpensOnFirstUse()
    {
        var opened = 0;
        // Closing before any use doesn't open the inner stream; the first read opens it, exactly
        // once.
        var s = new ST.LazyStream<ST.SimpleMemoryStream>(new Lazy<ST.SimpleMemoryStream>(() =>
        {
            opened++;
            return new ST.SimpleMemoryStream { Buffer = Bytes(0, 4) };
        }));
        s.Close();
        Assert.Equal(0, opened);
        Assert.Equal(Bytes(1, 3), Read(s, 1, 3));
        Assert.Equal(1, opened);
    }

    [Fact]
    public void SimpleMemoryStreamGrowsOnWriteAndShrinks()
    {
        var s = new ST.SimpleMemoryStream();
        // A write at 6, past the end, zero-fills bytes 4 and 5; SetLength(2) then truncates the
        // buffer.
        Write(s, 0, Bytes(0, 4));
        Write(s, 6, new byte[] { 6 });
        Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 0, 6 }, s.Buffer);
        Run(s.SetLengthAsync(2));
        Assert.Equal(Bytes(0, 2), s.Buffer);
    }

    [Fact]
    public void ReadsAtTheEndReturnNothing()
    {
        var memory = ST.memoryStreamAccessor(4, Bytes(0, 6)).Invoke(Guid.NewGuid());
        var cached = ST.cachedStreamAccessor(FSharpFunc<Guid, ST.IStream>.FromConverter(_ => Memory()),
            FSharpFunc<Guid, ST.SimpleMemoryStream>.FromConverter(_ => new ST.SimpleMemoryStream { Buffer = Bytes(0, 6) })).Invoke(Guid.NewGuid());
        var nullStream = new ST.NullStream();
        Write(nullStream, 0, Bytes(0, 3));
        // Each stream is placed at or past its end, reads 0 bytes and keeps its position: the
        // memory stream at 9 with only 6 bytes, the others at 6, and the null stream at 0 after
        // its write left it empty.
        foreach (var (s, at) in new (ST.IStream, long)[] { (memory, 9L), (cached, 6L), (new ST.SimpleMemoryStream { Buffer = Bytes(0, 6) }, 6L), (nullStream, 0L) })
        {
            s.Position = at;
            Assert.Equal(0, Run(s.ReadAsync(new byte[4], 0, 4)));
            Assert.Equal(at, s.Position);
        }
        Assert.Equal(0, nullStream.Length);
    }

    [Fact]
    public void TryStreamLooksThroughBufferedAndCachedStreams()
    {
        var cache = new ST.SimpleMemoryStream();
        var source = Memory();
        // A buffered stream over a cached stream, whose local store is cache and whose source is a
        // memory stream.
        var s = new ST.BufferedStream(new ST.CachedStream(new List<Tuple<long, long>>(), cache, source));
        // tryStream finds a stream of the given type anywhere in the wrapper chain, or gives None
        // (null) when nothing matches.
        Assert.Same(source, ST.tryStream<ST.MemoryStream>(s).Value);
        Assert.Same(cache, ST.tryStream<ST.SimpleMemoryStream>(s).Value);
        Assert.Null(ST.tryStream<ST.NullStream>(s));
        Assert.Same(cache, ST.typeToIStream<ST.SimpleMemoryStream>(s).Value);
    }

    [Fact]
    public void StreamToBytesReadsFromTheStart()
    {
        // Position 5 doesn't limit the result: all 8 bytes come back.
        var s = new ST.SimpleMemoryStream { Buffer = Bytes(0, 8), Position = 5 };
        Assert.Equal(Bytes(0, 8), Run(ST.streamToBytes(s)));
    }

    [Fact]
    public void CopyToAsyncCopiesTheRestAndReportsProgress()
    {
        // Config.chunkSize is global, so the old value is restored in finally for the other tests.
        var chunkSize = Config.chunkSize;
        Config.chunkSize = 1;
        try
        {
            var source = new ST.SimpleMemoryStream { Buffer = Bytes(0, 1500), Position = 100 };
            var target = new ST.SimpleMemoryStream();
            var reported = new List<long>();
            Run(source.CopyToAsync(target, FSharpOption<FSharpFunc<long, Unit>>.Some(FSharpFunc<long, Unit>.FromConverter(n => { reported.Add(n); return null; }))));
            // Copying from position 100 moves the remaining 1400 bytes; progress is reported as
            // running totals and ends with 1400 twice.
            Assert.Equal(Bytes(100, 1400), target.Buffer);
            Assert.Equal(new long[] { 640, 1280, 1400, 1400 }, reported);
        }
        finally
        {
            Config.chunkSize = chunkSize;
        }
    }

    [Fact]
    public void SystemStreamStreamCountsPositionOnlyWhenItCannotSeek()
    {
        var path = Path.GetTempFileName();
        try
        {
            // A seekable file stream: the position follows the file, so reading 3 bytes at 4
            // leaves it at 7.
            using (var file = new StreamExtensions.SystemStreamStream(File.Open(path, FileMode.Open), FSharpOption<string>.Some(path)))
            {
                Write(file, 0, Bytes(0, 10));
                Run(file.FlushAsync());
                Assert.Equal(Bytes(4, 3), Read(file, 4, 3));
                Assert.Equal(7, file.Position);
            }
            Assert.Equal(Bytes(0, 10), File.ReadAllBytes(path));
            var zipped = new System.IO.MemoryStream();
            // A compressing GZip stream can't seek, so the wrapper counts written bytes itself and
            // ignores the set position, leaving it at 10; leaveOpen keeps zipped usable.
            var zip = new StreamExtensions.SystemStreamStream(new GZipStream(zipped, CompressionMode.Compress, true), null);
            Write(zip, 0, Bytes(0, 10));
            zip.Position = 3;
            Assert.Equal(10, zip.Position);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void IStreamWrapperServesSystemIOReaders()
    {
        var inner = new ST.SimpleMemoryStream();
        // Adapts the library stream to System.IO; leaveOpen keeps it usable after the writer is
        // disposed.
        var wrapper = new StreamExtensions.IStreamWrapper(inner);
        using (var writer = new StreamWriter(wrapper, leaveOpen: true))
            writer.Write("hello world");
        // "hello world" is 11 bytes, so 5 back from the end is 6, and reading from there gives
        // "world"; an unknown SeekOrigin fails the match.
        Assert.Equal(6, wrapper.Seek(-5, SeekOrigin.End));
        Assert.Equal("world", new StreamReader(wrapper).ReadToEnd());
        Assert.Throws<MatchFailureException>(() => wrapper.Seek(0, (SeekOrigin)7));
    }
}
