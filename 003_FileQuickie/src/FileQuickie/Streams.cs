/*
 * Defines an asynchronous stream abstraction built on F# async computations, several stream
 * implementations that wrap or back one another, and two tag-based case types, ApplicationType and
 * FileType, with value equality and ordering. CachedStream sits in front of a source stream: it
 * serves byte spans already held in a cache stream, fetches only the gaps from the source, and
 * records covered spans in a sorted list of half-open ranges that the range helpers search and
 * merge. MemoryStream keeps its bytes in a list of fixed-size buckets through the bucket helpers,
 * BufferedStream keeps one read-ahead window, and CombinedStream and LazyStream forward to other
 * streams. CachedStream, BufferedStream and CombinedStream each keep their own position and move
 * the inner stream to it before forwarding a read or write. The two accessor functions build
 * streams for a Guid, and all the streams one accessor returns share a single range list or bucket
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace FileQuickie
{
    public static partial class Streams
    {
        /// <summary>
        /// Wraps body in the async builder's Delay, so body runs each time the computation is
        /// started rather than when it is built. The stream methods below rely on this to read
        /// fields such as position at run time.
        /// </summary>
        private static FSharpAsync<T> DelayAsync<T>(Func<FSharpAsync<T>> body) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(_ => body()));

        /// <summary>
        /// Turns a Task-producing lambda into a deferred async: the task is created only when the
        /// computation starts, so building the computation does no work.
        /// </summary>
        private static FSharpAsync<T> TaskAsync<T>(Func<Task<T>> body) =>
            DelayAsync(() => FSharpAsync.AwaitTask(body()));

        /// <summary>
        /// Same as the generic overload, for Tasks without a result; AwaitTask on a plain Task
        /// yields unit.
        /// </summary>
        private static FSharpAsync<Unit> TaskAsync(Func<Task> body) =>
            DelayAsync(() => FSharpAsync.AwaitTask(body()));

        /// <summary>
        /// Starts an F# async as a Task with default task options and no explicit cancellation
        /// token, so it can be awaited inside the async lambdas passed to TaskAsync.
        /// </summary>
        private static Task<T> RunAsync<T>(FSharpAsync<T> computation) =>
            FSharpAsync.StartAsTask(computation, null, null);

        /// <summary>
        /// Zero and Return give an already-completed unit or value result, for the streams whose
        /// operations finish synchronously.
        /// </summary>
        private static FSharpAsync<Unit> Zero() => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

        private static FSharpAsync<T> Return<T>(T value) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(value);

        /// <summary>
        /// Base for every stream here. All data operations return F# async computations, Position
        /// is a plain property that each implementation keeps in its own way, and disposing calls
        /// Close.
        /// </summary>
        [Serializable]
        public abstract class IStream : IDisposable
        {
            internal Guid context = Guid.NewGuid();
            public abstract long Length { get; }
            public abstract long Position { get; set; }
            public abstract FSharpAsync<Unit> SetLengthAsync(long length);
            public abstract FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count);
            public abstract FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count);
            public abstract FSharpAsync<Unit> FlushAsync();
            public abstract void Close();

            void IDisposable.Dispose() => Close();

            /// <summary>
            /// Copies from the current Position up to Length into s, at s's own current position,
            /// in chunks of at most 640 times Config.chunkSize bytes, printing progress to the
            /// console before each chunk. When onCopy is given, it is called with the bytes copied
            /// so far after each chunk and once more after the final flush.
            /// </summary>
            public FSharpAsync<Unit> CopyToAsync(IStream s, [OptionalArgument] FSharpOption<FSharpFunc<long, Unit>> onCopy = null) =>
                TaskAsync(async () =>
                {
                    // None becomes a function returning null, which is F#'s unit value, so report
                    // can be invoked unconditionally.
                    var report = OptionModule.DefaultValue(FSharpFunc<long, Unit>.FromConverter(_ => null), onCopy);
                    long startPosition = Position;
                    // Sized to what is left when that is smaller than a full chunk. If nothing is
                    // left, the array is empty, the loop is skipped, and only the flush and a
                    // report of 0 happen.
                    var buffer = new byte[(int)Math.Min(Length - Position, 640L * Config.chunkSize)];
                    // The loop relies on ReadAsync advancing this stream's Position; the count
                    // ReadAsync returns is not checked, and all of lS is written on.
                    while (Position < Length)
                    {
                        Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:F2}%", 100d * Position / Length));
                        // The last chunk gets an exact-size array, so no stale bytes from the
                        // reused buffer are written past the end. Example: with a 640-byte buffer
                        // and Length 1000 starting at 0, the second pass uses a new 360-byte
                        // array.
                        var lS =
                            Length - Position < buffer.Length
                                ? new byte[(int)(Length - Position)]
                                : buffer;
                        await RunAsync(ReadAsync(lS, 0, lS.Length));
                        await RunAsync(s.WriteAsync(lS, 0, lS.Length));
                        // Reports bytes copied relative to the starting Position, not absolute
                        // offsets.
                        report.Invoke(Position - startPosition);
                    }
                    await RunAsync(s.FlushAsync());
                    report.Invoke(Position - startPosition);
                });
        }

        /// <summary>
        /// Orders half-open [Item1, Item2) ranges for List.BinarySearch, where x is the list
        /// element and y the range searched for. It returns 0 when they share a byte, 1 when x lies
        /// at or after y's end, and -1 otherwise. Ranges that only touch do not overlap: element
        /// (10,20) against query (20,30) gives -1. A 0 result finds some overlapping element as
        /// long as the list is sorted and its ranges are disjoint.
        /// </summary>
        [Serializable]
        internal sealed class RangeOverlapComparer : IComparer<Tuple<long, long>>
        {
            public int Compare(Tuple<long, long> x, Tuple<long, long> y)
            {
                if (x.Item1 < y.Item2 && y.Item1 < x.Item2)
                    return 0;
                if (y.Item2 <= x.Item1)
                    return 1;
                return -1;
            }
        }

        /// <summary>
        /// Walks from index acc one step at a time in direction toAdd (-1 or +1) towards the end
        /// index compareIndex, and returns the furthest index whose range still overlaps [position,
        /// endL). Because the list is sorted and disjoint, the overlapping ranges form one
        /// contiguous run around the binary search hit. Stopping at the first non-overlapping
        /// neighbour therefore finds the edge of that run.
        /// </summary>
        internal static int FindOverlapExtent(CachedStream @this, long endL, int acc, int compareIndex, int toAdd)
        {
            while (acc != compareIndex)
            {
                var next = @this.sortedDownloadedRanges[acc + toAdd];
                // Same strict half-open test as RangeOverlapComparer: a neighbour ending exactly
                // at position, or starting exactly at endL, ends the walk.
                if (@this.position >= next.Item2 || next.Item1 >= endL)
                    break;
                acc += toAdd;
            }
            return acc;
        }

        /// <summary>
        /// Returns the run of recorded ranges that overlap [position, endL), or an empty array when
        /// none do. The first range may start before position and the last may end after endL;
        /// ReadFromCache and CachedStream.ReadAsync clip those ends.
        /// </summary>
        internal static Tuple<long, long>[] FindLocalRanges(CachedStream @this, long endL)
        {
            int found = @this.sortedDownloadedRanges.BinarySearch(Tuple.Create(@this.position, endL), new RangeOverlapComparer());
            if (found < 0)
                return Array.Empty<Tuple<long, long>>();
            int lower = FindOverlapExtent(@this, endL, found, 0, -1);
            int upper = FindOverlapExtent(@this, endL, found, @this.sortedDownloadedRanges.Count - 1, 1);
            return @this.sortedDownloadedRanges.GetRange(lower, upper - lower + 1).ToArray();
        }

        /// <summary>
        /// Converts half-open [start, end) into a start offset and an int length; end - start must
        /// fit in an int, which holds for spans inside one read's count.
        /// </summary>
        internal static Tuple<long, int> ToDownloadRequest(long start, long end) => Tuple.Create(start, (int)(end - start));

        /// <summary>
        /// Reads dCount bytes at source offset dOffset into the part of buffer that matches that
        /// offset relative to the read's start position. Example: position 100, offset 0, dOffset
        /// 130 and dCount 30 fill buffer[30..60). The count the source returns is dropped.
        /// </summary>
        internal static FSharpAsync<Unit> ReadFromSource(CachedStream @this, int offset, byte[] buffer, long dOffset, int dCount) =>
            DelayAsync(() =>
            {
                @this.streamToCache.Position = dOffset;
                return FSharpAsync.Ignore(@this.streamToCache.ReadAsync(buffer, (int)(dOffset - @this.position) + offset, dCount));
            });

        /// <summary>
        /// Reads the cached range [lS, lE) from the cache stream, starting no earlier than
        /// position, so a range that began before the read is skipped up to it. Example: range
        /// (80,130), position 100 and offset 0 give start 100 and copy 30 bytes into buffer[0..30).
        /// lE must already be clipped to the read's end.
        /// </summary>
        internal static FSharpAsync<Unit> ReadFromCache(CachedStream @this, int offset, byte[] buffer, long lS, long lE) =>
            DelayAsync(() =>
            {
                long start = Math.Max(lS, @this.position);
                @this.cacheStream.Position = start;
                return FSharpAsync.Ignore(@this.cacheStream.ReadAsync(buffer, (int)(start - @this.position) + offset, (int)(lE - start)));
            });

        /// <summary>
        /// Records [position, endL) as cached and keeps the list sorted and disjoint, joining the
        /// new span with the ranges it overlaps. Callers must invoke it before advancing position,
        /// since position is taken as the span's start.
        /// </summary>
        internal static void AddDownloadedRange(CachedStream @this, long endL)
        {
            var ranges = @this.sortedDownloadedRanges;
            int first, last;
            Tuple<long, long>[] overlapping;
            // Same overlap search as FindLocalRanges, done inline so that first and last are kept
            // for the replacement.
            int found = ranges.BinarySearch(Tuple.Create(@this.position, endL), new RangeOverlapComparer());
            if (found < 0)
            {
                first = 0;
                last = 0;
                overlapping = Array.Empty<Tuple<long, long>>();
            }
            else
            {
                first = FindOverlapExtent(@this, endL, found, 0, -1);
                last = FindOverlapExtent(@this, endL, found, ranges.Count - 1, 1);
                overlapping = ranges.GetRange(first, last - first + 1).ToArray();
            }

            if (overlapping.Length != 0)
            {
                // Example: ranges [(0,10),(15,25),(40,50)], adding [5,20): first is 0, last is 1,
                // start is 0 and end is 25, so both ranges are replaced by (0,25) and (40,50)
                // stays.
                long start = ranges[first].Item1;
                long end = ranges[last].Item2;
                long newStart = Math.Min(start, @this.position);
                long newEnd = Math.Max(end, endL);
                // When a single range already covers the new span, nothing changes.
                if (last != first || newStart != start || newEnd != end)
                {
                    ranges.RemoveRange(first, last - first + 1);
                    ranges.Insert(first, Tuple.Create(newStart, newEnd));
                    int previous = first - 1;
                    int merged;
                    // The merged range may now touch its predecessor (end equal to start), which
                    // the overlap search does not count, so the two are joined; the successor is
                    // checked the same way below.
                    if (previous >= 0 && ranges[previous].Item2 >= ranges[first].Item1)
                    {
                        ranges[previous] = Tuple.Create(ranges[previous].Item1, ranges[first].Item2);
                        ranges.RemoveAt(first);
                        merged = previous;
                    }
                    else
                    {
                        merged = first;
                    }
                    int next = merged + 1;
                    if (next < ranges.Count && ranges[next].Item1 <= ranges[merged].Item2)
                    {
                        ranges[merged] = Tuple.Create(ranges[merged].Item1, ranges[next].Item2);
                        ranges.RemoveAt(next);
                    }
                }
                return;
            }

            // No overlap: the span goes into its sorted slot. Only a range ending exactly at
            // position is extended to endL; otherwise a new range is inserted.
            if (ranges.Count == 0)
            {
                ranges.Add(Tuple.Create(@this.position, endL));
                return;
            }
            // Index of the last range lying wholly at or before position; -1 means every range
            // lies after the span, so the span goes first. Example: ranges [(0,10),(50,60)],
            // adding [10,20), finds index 0, which ends at 10, and extends it to (0,20).
            int before = ranges.FindLastIndex(range => @this.position >= range.Item2);
            if (before < 0)
            {
                ranges.Insert(0, Tuple.Create(@this.position, endL));
                return;
            }
            var previousRange = ranges[before];
            if (previousRange.Item2 == @this.position)
            {
                ranges[before] = Tuple.Create(previousRange.Item1, endL);
                return;
            }
            ranges.Insert(before + 1, Tuple.Create(@this.position, endL));
        }

        [Serializable]
        public partial class CachedStream : IStream
        {
            /// <summary>
            /// The source whose bytes are cached. Each gap read and each write sets its Position
            /// first.
            /// </summary>
            internal IStream streamToCache;
            /// <summary>
            /// Sorted, disjoint half-open spans of the cache stream known to hold source bytes. It
            /// may be the same list object shared by other CachedStreams built by
            /// cachedStreamAccessor.
            /// </summary>
            internal List<Tuple<long, long>> sortedDownloadedRanges;
            /// <summary>
            /// Holds copies of source bytes at the same offsets they have in the source.
            /// </summary>
            internal IStream cacheStream;
            /// <summary>
            /// This stream's own offset. The inner streams' positions are set from it for each
            /// operation, not kept in step with it.
            /// </summary>
            internal long position;

            /// <summary>
            /// These properties expose the same objects as the three fields; the constructor sets
            /// both once.
            /// </summary>
            public List<Tuple<long, long>> SortedDownloadedRanges { get; }
            public IStream CacheStream { get; }
            public IStream StreamToCache { get; }

            public CachedStream(List<Tuple<long, long>> sortedDownloadedRanges, IStream cacheStream, IStream streamToCache)
            {
                this.sortedDownloadedRanges = SortedDownloadedRanges = sortedDownloadedRanges;
                this.cacheStream = CacheStream = cacheStream;
                this.streamToCache = StreamToCache = streamToCache;
            }

            /// <summary>
            /// Length comes from the source only; the cache may be shorter.
            /// </summary>
            public override long Length => streamToCache.Length;

            public override long Position
            {
                get => position;
                set => position = value;
            }

            // Both sides are resized, so bytes cut off and grown back read as zeros from either.
            public override FSharpAsync<Unit> SetLengthAsync(long v) =>
                TaskAsync(async () =>
                {
                    await RunAsync(streamToCache.SetLengthAsync(v));
                    await RunAsync(cacheStream.SetLengthAsync(v));
                });

            // A write goes to the source and to the cache, so the written span counts as cached.
            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    // Source and cache are each moved to position, because earlier reads may have
                    // left their positions anywhere.
                    streamToCache.Position = position;
                    await RunAsync(streamToCache.WriteAsync(buffer, offset, count));
                    cacheStream.Position = position;
                    await RunAsync(cacheStream.WriteAsync(buffer, offset, count));
                    // Called before position moves, because it reads position as the span's start.
                    // The span counts as cached since the same bytes went to both streams.
                    AddDownloadedRange(this, position + count);
                    position += count;
                });

            public override FSharpAsync<Unit> FlushAsync() =>
                TaskAsync(async () =>
                {
                    await RunAsync(streamToCache.FlushAsync());
                    await RunAsync(cacheStream.FlushAsync());
                });

            public override void Close()
            {
                streamToCache.Close();
                cacheStream.Close();
            }

            /// <summary>
            /// Reads [position, endL) by splitting it into cached ranges, read from the cache
            /// stream, and the gaps between them, read from the source. When any gap was read, the
            /// whole assembled span is written back to the cache and recorded. Example: position
            /// 100, count 100, Length 1000, ranges [(80,130),(160,170)]: the cache fills
            /// buffer[0..30) and [60..70), the source fills [30..60) and [70..100), the cache
            /// receives all 100 bytes at 100, and the list ends with (80,200).
            /// </summary>
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    // Clipped to Length, so the read never runs past the end of the source; at
                    // position equal to Length the span is empty and 0 is returned.
                    long endL = Math.Min(position + count, Length);
                    var localRangesToRead = FindLocalRanges(this, endL);
                    if (localRangesToRead.Length != 0)
                    {
                        // The last cached range may run past endL; clipping it keeps both the
                        // cache read and the gap scan inside the requested span.
                        var lastTuple = localRangesToRead[localRangesToRead.Length - 1];
                        if (lastTuple.Item2 > endL)
                            localRangesToRead[localRangesToRead.Length - 1] = Tuple.Create(lastTuple.Item1, endL);
                    }

                    Tuple<long, int>[] downloadRequests;
                    if (localRangesToRead.Length == 0)
                    {
                        // Nothing cached: one request covers the whole span.
                        downloadRequests = new[] { Tuple.Create(position, (int)(endL - position)) };
                    }
                    else
                    {
                        var ranges = new List<Tuple<long, long>>();
                        // Scans left to right: a gap exists wherever the next cached range starts
                        // after the current offset. Starting at position means a first range that
                        // began before position yields no gap.
                        long currentOffset = position;
                        foreach (var range in localRangesToRead)
                        {
                            if (currentOffset < range.Item1)
                                ranges.Add(Tuple.Create(currentOffset, range.Item1));
                            currentOffset = range.Item2;
                        }
                        long lastEnd = localRangesToRead[localRangesToRead.Length - 1].Item2;
                        // Trailing gap after the last cached range.
                        if (lastEnd < endL)
                            ranges.Add(Tuple.Create(lastEnd, endL));
                        downloadRequests = ranges.Select(range => ToDownloadRequest(range.Item1, range.Item2)).ToArray();
                    }

                    // Each request and each range lands at buffer offset plus its start minus
                    // position, so together they fill buffer[offset..offset + endL - position).
                    foreach (var request in downloadRequests)
                        await RunAsync(ReadFromSource(this, offset, buffer, request.Item1, request.Item2));
                    foreach (var range in localRangesToRead)
                        await RunAsync(ReadFromCache(this, offset, buffer, range.Item1, range.Item2));

                    // Writing the whole span rather than only the gaps lets one write and one
                    // range record cover it; the cached parts are rewritten with the bytes just
                    // read from the cache. If nothing came from the source, the cache is not
                    // touched.
                    if (downloadRequests.Length > 0)
                    {
                        cacheStream.Position = position;
                        await RunAsync(cacheStream.WriteAsync(buffer, offset, (int)(endL - position)));
                        await RunAsync(cacheStream.FlushAsync());
                    }

                    // Called before position moves, since AddDownloadedRange takes position as the
                    // span's start.
                    AddDownloadedRange(this, endL);
                    int readBytes = (int)(endL - position);
                    position = endL;
                    return readBytes;
                });
        }

        /// <summary>
        /// Returns a factory that, for a Guid, fetches the cache and source streams from the two
        /// accessors and wraps them in a CachedStream. One range list is created per call of
        /// cachedStreamAccessor and captured by the factory. Every CachedStream the factory
        /// returns, whatever the Guid, therefore reads and updates the same record of cached spans.
        /// </summary>
        public static FSharpFunc<Guid, IStream> cachedStreamAccessor<A, B>(FSharpFunc<Guid, A> cacheStreamAccessor, FSharpFunc<Guid, B> streamToCacheAccessor)
            where A : IStream
            where B : IStream
        {
            var sortedDownloadedRanges = new List<Tuple<long, long>>();
            return FSharpFunc<Guid, IStream>.FromConverter(guid =>
            {
                A cacheStream = cacheStreamAccessor.Invoke(guid);
                B streamToCache = streamToCacheAccessor.Invoke(guid);
                return new CachedStream(sortedDownloadedRanges, cacheStream, streamToCache);
            });
        }

        /// <summary>
        /// Appends buckets covering lengthLeft bytes: full buckets while more than one bucket's
        /// worth remains, then one holding the rest. Example: bucket size 4 and lengthLeft 10 give
        /// 4, 4, 2, while lengthLeft 8 gives 4, 4, so an exact multiple ends on a full bucket
        /// rather than an empty one. Callers use it on an empty list or after padding the last
        /// bucket to full.
        /// </summary>
        internal static void FillBuckets(MemoryStream @this, long lengthLeft)
        {
            while (lengthLeft > @this.bucketSizeL)
            {
                @this.buckets.Add(new byte[@this.bucketSize]);
                lengthLeft -= @this.bucketSizeL;
            }
            @this.buckets.Add(new byte[(int)lengthLeft]);
        }

        /// <summary>
        /// Copies currentCount bytes starting at a bucket boundary, one bucket at a time from each
        /// bucket's start; the caller has already handled the partial first bucket. Each pass takes
        /// a whole bucket until what remains fits in one, which relies on every bucket but the last
        /// being full.
        /// </summary>
        internal static void CopyFromBuckets(MemoryStream @this, byte[] buffer, int currentTarget, int currentCount, long currentPosition)
        {
            while (true)
            {
                int bucket = (int)(currentPosition / @this.bucketSizeL);
                var sourceReadBucket = @this.buckets[bucket];
                if (currentCount <= @this.bucketSize)
                {
                    Array.Copy(sourceReadBucket, 0, buffer, currentTarget, currentCount);
                    return;
                }
                Array.Copy(sourceReadBucket, 0, buffer, currentTarget, @this.bucketSize);
                currentTarget += @this.bucketSize;
                currentCount -= @this.bucketSize;
                currentPosition += @this.bucketSizeL;
            }
        }

        /// <summary>
        /// Copies up to count bytes from position, clamped to the bytes left and never negative. It
        /// copies first from inside the current bucket, then bucket by bucket through
        /// CopyFromBuckets, and advances position. Example: bucket size 4, buckets of 4, 4, 2,
        /// position 3, count 6: 1 byte comes from bucket 0 at index 3, then 4 from bucket 1 and 1
        /// from bucket 2; position becomes 9.
        /// </summary>
        internal static int ReadFromBuckets(MemoryStream @this, int offset, int count, byte[] buffer)
        {
            int readBytes = (int)Math.Max(0L, Math.Min(@this.GetLength() - @this.position, count));
            // Skipping the copy when nothing is left matters: at the end of a length that is a
            // multiple of the bucket size, the bucket index would be one past the end of the list.
            if (readBytes != 0)
            {
                int intofBuckets = (int)(@this.position / @this.bucketSizeL);
                int insideBucket = (int)(@this.position % @this.bucketSizeL);
                int toEndOfBucket = @this.bucketSize - insideBucket;
                var sourceReadBucket = @this.buckets[intofBuckets];
                if (readBytes <= toEndOfBucket)
                {
                    Array.Copy(sourceReadBucket, insideBucket, buffer, offset, readBytes);
                }
                else
                {
                    Array.Copy(sourceReadBucket, insideBucket, buffer, offset, toEndOfBucket);
                    CopyFromBuckets(@this, buffer, offset + toEndOfBucket, readBytes - toEndOfBucket, @this.position + toEndOfBucket);
                }
                @this.position += readBytes;
            }
            return readBytes;
        }

        internal static void CopyIntoBuckets(MemoryStream @this, byte[] buffer, int currentSource, int currentCount, long currentPosition)
        {
            while (true)
            {
                int bucket = (int)(currentPosition / @this.bucketSizeL);
                var targetWriteBucket = @this.buckets[bucket];
                if (currentCount <= @this.bucketSize)
                {
                    Array.Copy(buffer, currentSource, targetWriteBucket, 0, currentCount);
                    return;
                }
                Array.Copy(buffer, currentSource, targetWriteBucket, 0, @this.bucketSize);
                currentSource += @this.bucketSize;
                currentCount -= @this.bucketSize;
                currentPosition += @this.bucketSizeL;
            }
        }

        /// <summary>
        /// Grows the buckets first, so every bucket the write touches exists and is full up to the
        /// write's end. It then copies in the same way as the read: the partial first bucket, then
        /// whole buckets. Writing past the end leaves the skipped bytes zero, because SetLength
        /// fills new space with fresh arrays.
        /// </summary>
        internal static void WriteToBuckets(MemoryStream @this, int offset, int count, byte[] buffer)
        {
            long bufferLength = @this.position + count;
            if (bufferLength > @this.GetLength())
                @this.SetLength(bufferLength);
            // A zero count still grows the stream when position lies past its end.
            if (count != 0)
            {
                int intofBuckets = (int)(@this.position / @this.bucketSizeL);
                int insideBucket = (int)(@this.position % @this.bucketSizeL);
                int toEndOfBucket = @this.bucketSize - insideBucket;
                var targetWriteBucket = @this.buckets[intofBuckets];
                if (count <= toEndOfBucket)
                {
                    Array.Copy(buffer, offset, targetWriteBucket, insideBucket, count);
                }
                else
                {
                    Array.Copy(buffer, offset, targetWriteBucket, insideBucket, toEndOfBucket);
                    CopyIntoBuckets(@this, buffer, offset + toEndOfBucket, count - toEndOfBucket, @this.position + toEndOfBucket);
                }
                @this.position += count;
            }
        }

        /// <summary>
        /// Splits initialBuffer into bucketSize chunks (ChunkBySize needs a positive size) and
        /// returns a factory whose MemoryStreams, for any Guid, share that one bucket list, each
        /// with its own position starting at 0. A result of a single empty chunk is replaced by no
        /// buckets.
        /// </summary>
        public static FSharpFunc<Guid, IStream> memoryStreamAccessor(int bucketSize, byte[] initialBuffer)
        {
            var chunks = ArrayModule.ChunkBySize(bucketSize, initialBuffer);
            var cache =
                chunks.Length == 1 && chunks[0].Length == 0
                    ? Array.Empty<byte[]>()
                    : chunks;
            var buckets = new List<byte[]>(cache);
            return FSharpFunc<Guid, IStream>.FromConverter(_ => new MemoryStream(bucketSize, buckets));
        }

        /// <summary>
        /// Searches the wrapper chain for a stream of type T: the stream itself, then through a
        /// BufferedStream to the stream it buffers, and through both sides of a CachedStream.
        /// OrElse returns its second argument when that is Some, so the source side wins and the
        /// cache side is the fallback; both sides are searched either way. Other wrappers, such as
        /// CombinedStream and LazyStream, end the search with None unless they are T themselves.
        /// </summary>
        public static FSharpOption<T> tryStream<T>(IStream stream) where T : IStream
        {
            while (true)
            {
                if (stream is T found)
                    return FSharpOption<T>.Some(found);
                if (stream is CachedStream cached)
                {
                    var fromSource = tryStream<T>(cached.StreamToCache);
                    return OptionModule.OrElse(tryStream<T>(cached.CacheStream), fromSource);
                }
                if (!(stream is BufferedStream buffered))
                    return FSharpOption<T>.None;
                stream = buffered.StreamToBuffer;
            }
        }

        /// <summary>
        /// Performs the same search as tryStream.
        /// </summary>
        public static FSharpOption<T> typeToIStream<T>(IStream stream) where T : IStream
        {
            while (true)
            {
                if (stream is T found)
                    return FSharpOption<T>.Some(found);
                if (stream is CachedStream cached)
                {
                    var fromSource = typeToIStream<T>(cached.StreamToCache);
                    return OptionModule.OrElse(typeToIStream<T>(cached.CacheStream), fromSource);
                }
                if (!(stream is BufferedStream buffered))
                    return FSharpOption<T>.None;
                stream = buffered.StreamToBuffer;
            }
        }

        /// <summary>
        /// Rewinds to 0 and issues one ReadAsync for Length bytes into a new array. The returned
        /// count is not checked, and the stream's Position is left where that read ends. Length
        /// must fit in an int.
        /// </summary>
        public static FSharpAsync<byte[]> streamToBytes(IStream stream) =>
            TaskAsync(async () =>
            {
                var lS = new byte[(int)stream.Length];
                stream.Position = 0L;
                await RunAsync(stream.ReadAsync(lS, 0, lS.Length));
                return lS;
            });

        [Serializable]
        public partial class BufferedStream : IStream
        {
            /// <summary>
            /// The wrapped stream. Each forwarded read or write first sets its Position, since
            /// reads served from the window leave it behind this stream's position.
            /// </summary>
            internal IStream stream;
            /// <summary>
            /// Read-ahead window: bufPos is the stream offset of _buffer[0], and bufCount is the
            /// number of valid bytes from there. The starting values of -1 make the containment
            /// test in ReadAsync fail for any position at or above 0, so the first small read fills
            /// the window.
            /// </summary>
            internal byte[] _buffer = new byte[4096];
            internal long bufPos = -1L;
            internal int bufCount = -1;
            internal long position;

            public BufferedStream(IStream stream)
            {
                this.stream = stream;
            }

            public IStream StreamToBuffer => stream;

            public override long Length => stream.Length;

            public override long Position
            {
                get => position;
                set => position = value;
            }

            public override FSharpAsync<Unit> SetLengthAsync(long v) => DelayAsync(() => stream.SetLengthAsync(v));
            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(() => stream.FlushAsync());
            public override void Close() => stream.Close();

            /// <summary>
            /// toRead is clamped to what is left, and the small-or-large choice is made when
            /// ReadAsync is called, not when the computation runs. Reads shorter than the window
            /// are served from it when it holds the whole span; otherwise the window is first
            /// refilled with up to 4096 bytes from position. Longer reads go straight to the
            /// stream.
            /// </summary>
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count)
            {
                long remaining = stream.Length - position;
                int toRead = count < remaining ? count : (int)remaining;
                if (toRead < _buffer.Length)
                {
                    return TaskAsync(async () =>
                    {
                        // Example: after a refill at 1000 that got 4096 bytes, a 100-byte read at
                        // 1050 passes (1050 >= 1000 and 1150 <= 5096) and copies from _buffer[50].
                        if (position >= bufPos && position + toRead <= bufPos + bufCount)
                        {
                            Array.Copy(_buffer, (int)(position - bufPos), buffer, offset, toRead);
                        }
                        else
                        {
                            stream.Position = position;
                            // Refills the whole window from position even though only toRead bytes
                            // are needed now, so the following small reads hit it. bufCount
                            // records how many bytes actually arrived, which may be fewer near the
                            // end.
                            int read = await RunAsync(stream.ReadAsync(_buffer, 0, _buffer.Length));
                            bufCount = read;
                            bufPos = position;
                            Array.Copy(_buffer, 0, buffer, offset, toRead);
                        }
                        // Position moves by toRead even though the inner stream has moved by the
                        // refill size, which is why the inner Position is set before each
                        // forwarded call.
                        position += toRead;
                        return toRead;
                    });
                }
                return TaskAsync(async () =>
                {
                    stream.Position = position;
                    int readBytes = await RunAsync(stream.ReadAsync(buffer, offset, toRead));
                    // For direct reads, position follows the inner stream after the read.
                    position = stream.Position;
                    return readBytes;
                });
            }

            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    // The read-ahead window may hold the bytes written over: the next small read refills it.
                    bufCount = -1;
                    stream.Position = position;
                    await RunAsync(stream.WriteAsync(buffer, offset, count));
                    position = stream.Position;
                });
        }

        [Serializable]
        public partial class NullStream : IStream
        {
            /// <summary>
            /// Always empty: Position reads 0 and ignores sets, reads return 0 bytes, and writes,
            /// flushes and length changes complete without effect.
            /// </summary>
            public override long Length => 0L;

            public override long Position
            {
                get => 0L;
                set { }
            }

            public override void Close() { }
            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(Zero);
            public override FSharpAsync<Unit> SetLengthAsync(long v) => DelayAsync(Zero);
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) => DelayAsync(() => Return(0));
            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) => DelayAsync(Zero);
        }

        [Serializable]
        public partial class CombinedStream : IStream
        {
            /// <summary>
            /// Reads use inputStream and writes use outputStream, both at the one shared position
            /// below. After each call, position is taken back from whichever inner stream was used.
            /// </summary>
            internal IStream outputStream;
            internal IStream inputStream;
            internal long position;

            public CombinedStream(IStream outputStream, IStream inputStream)
            {
                this.outputStream = outputStream;
                this.inputStream = inputStream;
            }

            // Reads see the input's length; length changes and flushes go to the output.
            public override long Length => inputStream.Length;

            public override long Position
            {
                get => position;
                set => position = value;
            }

            public override FSharpAsync<Unit> SetLengthAsync(long v) => DelayAsync(() => outputStream.SetLengthAsync(v));
            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(() => outputStream.FlushAsync());

            public override void Close()
            {
                outputStream.Close();
                inputStream.Close();
            }

            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    // The inner Position is set only when it differs, so a stream already in place
                    // is not repositioned.
                    if (position != inputStream.Position)
                        inputStream.Position = position;
                    int read = await RunAsync(inputStream.ReadAsync(buffer, offset, count));
                    position = inputStream.Position;
                    return read;
                });

            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    if (position != outputStream.Position)
                        outputStream.Position = position;
                    await RunAsync(outputStream.WriteAsync(buffer, offset, count));
                    position = outputStream.Position;
                });
        }

        [Serializable]
        public partial class LazyStream<T> : IStream where T : IStream
        {
            /// <summary>
            /// Created on first use: Length, Position and the forwarded calls force Value, and the
            /// async calls force it only when the computation runs.
            /// </summary>
            internal Lazy<T> lazyStream;

            public LazyStream(Lazy<T> lazyStream)
            {
                this.lazyStream = lazyStream;
            }

            public override long Length => lazyStream.Value.Length;

            public override long Position
            {
                get => lazyStream.Value.Position;
                set => lazyStream.Value.Position = value;
            }

            // A stream never opened is not opened just to be closed.
            public override void Close()
            {
                if (lazyStream.IsValueCreated)
                    lazyStream.Value.Close();
            }

            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(() => lazyStream.Value.FlushAsync());
            public override FSharpAsync<Unit> SetLengthAsync(long v) => DelayAsync(() => lazyStream.Value.SetLengthAsync(v));
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) => DelayAsync(() => lazyStream.Value.ReadAsync(buffer, offset, count));
            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) => DelayAsync(() => lazyStream.Value.WriteAsync(buffer, offset, count));
        }

        [Serializable]
        public partial class MemoryStream : IStream
        {
            /// <summary>
            /// Ordered byte buckets, possibly shared with other MemoryStreams from
            /// memoryStreamAccessor. Offset p lives in bucket p / bucketSize at index p %
            /// bucketSize, which SetLength keeps true by padding or trimming only the last bucket.
            /// </summary>
            internal List<byte[]> buckets;
            internal int bucketSize;
            /// <summary>
            /// bucketSize as a long, so offset division and remainder are done in 64-bit
            /// arithmetic.
            /// </summary>
            internal long bucketSizeL;
            internal long position;

            public MemoryStream(int bucketSize, List<byte[]> buckets)
            {
                this.bucketSize = bucketSize;
                bucketSizeL = bucketSize;
                // Buckets exposes the same list object as the field.
                this.buckets = Buckets = buckets;
            }

            // Every bucket but the last is full.
            internal long GetLength() =>
                buckets.Count == 0 ? 0L : (buckets.Count - 1) * bucketSizeL + buckets[buckets.Count - 1].Length;

            public override long Length => GetLength();

            public override long Position
            {
                get => position;
                set => position = value;
            }

            // The buckets are shared with the accessor's other streams, so closing keeps them.
            public override void Close() { }

            /// <summary>
            /// Resizes the bucket list in place. Growing pads the last bucket to full and appends
            /// zeroed buckets; shrinking drops whole buckets and trims the last one. Existing bytes
            /// below the new length are kept, and since the list may be shared, every stream over
            /// it sees the new length.
            /// </summary>
            internal void SetLength(long v)
            {
                long oldLength = GetLength();
                if (v == oldLength)
                    return;
                if (v > oldLength)
                {
                    // Empty stream: all buckets are built from scratch.
                    if (oldLength == 0L || buckets.Count == 0)
                    {
                        FillBuckets(this, v);
                        return;
                    }
                    //Extend
                    var currentBucket = buckets[buckets.Count - 1];
                    //Length of bytes that currentBucket is holding
                    int remainder = (int)(oldLength % bucketSizeL);
                    // An old length that is an exact multiple of the bucket size means the last
                    // bucket is full, so canAdd becomes 0.
                    int currentBucketLength = oldLength != 0L && remainder == 0 ? bucketSize : remainder;
                    long lengthLeft = v - oldLength;
                    //Length that can be added to the currentBucket without creating new Buckets
                    int canAdd = bucketSize - currentBucketLength;
                    // Example: bucket size 4, buckets of 4 and 2 bytes (6 in all), new length 7:
                    // canAdd is 2 and lengthLeft is 1, so the last bucket becomes a 3-byte copy.
                    if (lengthLeft <= canAdd)
                    {
                        var newBucket = new byte[currentBucketLength + (int)lengthLeft];
                        int cv = currentBucket.Length;
                        Array.Copy(currentBucket, 0, newBucket, 0, cv);
                        buckets[buckets.Count - 1] = newBucket;
                        return;
                    }
                    // Example: same buckets, new length 13: lengthLeft 7 exceeds canAdd 2, so the
                    // last bucket is padded to 4 and FillBuckets adds 4 and 1, giving 4, 4, 4, 1.
                    if (currentBucket.Length != bucketSize)
                    {
                        //Edit currentBucket to have length of bucketSize
                        var newBucket = new byte[bucketSize];
                        int cv = currentBucket.Length;
                        Array.Copy(currentBucket, 0, newBucket, 0, cv);
                        buckets[buckets.Count - 1] = newBucket;
                    }
                    FillBuckets(this, lengthLeft - canAdd);
                    return;
                }
                //Length is shorteded
                if (v == 0L)
                {
                    // Clearing, rather than keeping an empty bucket, leaves the list either empty
                    // or ending in a non-empty bucket.
                    buckets.Clear();
                    return;
                }
                // Ceiling division gives the bucket count for v, and forLength gives the last
                // bucket's size. Example: bucket size 4, buckets 4, 4, 4, 1 and v 5: two buckets
                // are kept and the last is trimmed to 1 byte, giving 4, 1.
                int bucketForLength = (int)((v + (bucketSizeL - 1L)) / bucketSizeL);
                //How much bytes is in the currentBucket
                int rest = (int)(v % bucketSizeL);
                int forLength = rest == 0 ? bucketSize : rest;
                //Delete bucks that are not meant to have any data
                if (buckets.Count > bucketForLength)
                    buckets.RemoveRange(bucketForLength, buckets.Count - bucketForLength);
                //Edit currentBucket to have length of forLength
                var lastBucket = buckets[buckets.Count - 1];
                // When v falls on a bucket boundary, the kept last bucket is already full and is
                // left as is.
                if (lastBucket.Length != forLength)
                {
                    var newBucket = new byte[forLength];
                    int cv = Math.Min(lastBucket.Length, forLength);
                    Array.Copy(lastBucket, 0, newBucket, 0, cv);
                    buckets[buckets.Count - 1] = newBucket;
                }
            }

            public List<byte[]> Buckets { get; }

            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(Zero);

            public override FSharpAsync<Unit> SetLengthAsync(long v) =>
                DelayAsync(() =>
                {
                    SetLength(v);
                    return Zero();
                });

            /// <summary>
            /// Runs synchronously when the computation starts; position moves by the number of
            /// bytes returned.
            /// </summary>
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) =>
                DelayAsync(() => Return(ReadFromBuckets(this, offset, count, buffer)));

            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) =>
                DelayAsync(() =>
                {
                    WriteToBuckets(this, offset, count, buffer);
                    return Zero();
                });
        }

        [Serializable]
        public partial class SimpleMemoryStream : IStream
        {
            internal long position;

            /// <summary>
            /// Holds the whole content in one array: Length is its length, and replacing Buffer
            /// replaces the stream's content.
            /// </summary>
            public byte[] Buffer { get; set; } = new byte[0];

            public override long Length => Buffer.Length;

            public override long Position
            {
                get => position;
                set => position = value;
            }

            public override void Close() { }

            /// <summary>
            /// Reallocates to exactly v bytes, keeping the common prefix; the new tail is zeros. v
            /// must fit in an int.
            /// </summary>
            public override FSharpAsync<Unit> SetLengthAsync(long v) =>
                DelayAsync(() =>
                {
                    var lS = new byte[(int)v];
                    var lastB = Buffer;
                    int cv = Math.Min(lS.Length, Buffer.Length);
                    Array.Copy(lastB, 0, lS, 0, cv);
                    Buffer = lS;
                    return Zero();
                });

            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) =>
                TaskAsync(async () =>
                {
                    // Grows to exactly the write's end when the write reaches or passes the
                    // current length. There is no spare capacity, so each growing write copies the
                    // array.
                    if (position + count >= Length)
                        await RunAsync(SetLengthAsync(position + count));
                    var targetBuffer = Buffer;
                    int writePosition = (int)position;
                    Array.Copy(buffer, offset, targetBuffer, writePosition, count);
                    position += count;
                });

            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) =>
                DelayAsync(() =>
                {
                    // Clamped to what is left, so a read at the end returns 0.
                    int readBytes = (int)Math.Min((long)count, Length - position);
                    var sourceBuffer = Buffer;
                    int readPosition = (int)position;
                    Array.Copy(sourceBuffer, readPosition, buffer, offset, readBytes);
                    position += readBytes;
                    return Return(readBytes);
                });

            public override FSharpAsync<Unit> FlushAsync() => DelayAsync(Zero);
        }

        /// <summary>
        /// Six predefined values, each one shared instance with _tag 0 to 5 in the order Archive,
        /// Word, Excel, PowerPoint, Pdf, Other. Equality, hashing and ordering use only the tag,
        /// and ToString indexes caseNames by it.
        /// </summary>
        [Serializable]
        public sealed class ApplicationType : IEquatable<ApplicationType>, IStructuralEquatable, IComparable<ApplicationType>, IComparable, IStructuralComparable
        {
            private static readonly string[] caseNames = { "Archive", "Word", "Excel", "PowerPoint", "Pdf", "Other" };

            internal readonly int _tag;

            internal ApplicationType(int tag)
            {
                _tag = tag;
            }

            public static ApplicationType Archive { get; } = new ApplicationType(0);
            public static ApplicationType Word { get; } = new ApplicationType(1);
            public static ApplicationType Excel { get; } = new ApplicationType(2);
            public static ApplicationType PowerPoint { get; } = new ApplicationType(3);
            public static ApplicationType Pdf { get; } = new ApplicationType(4);
            public static ApplicationType Other { get; } = new ApplicationType(5);

            public bool IsArchive => Tag == 0;
            public bool IsWord => Tag == 1;
            public bool IsExcel => Tag == 2;
            public bool IsPowerPoint => Tag == 3;
            public bool IsPdf => Tag == 4;
            public bool IsOther => Tag == 5;

            public int Tag => _tag;

            public override string ToString() => caseNames[_tag];

            /// <summary>
            /// Orders by tag, so Archive sorts first and Other last; a null argument sorts below
            /// this instance.
            /// </summary>
            public int CompareTo(ApplicationType obj)
            {
                if (obj == null)
                    return 1;
                return _tag - obj._tag;
            }

            /// <summary>
            /// The object overloads cast, so a value of another type throws InvalidCastException
            /// and null reaches the null case; the comparer argument is not used.
            /// </summary>
            public int CompareTo(object obj) => CompareTo((ApplicationType)obj);

            public int CompareTo(object obj, IComparer comp) => CompareTo((ApplicationType)obj);

            public int GetHashCode(IEqualityComparer comp) => _tag;

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            public bool Equals(object obj, IEqualityComparer comp) =>
                obj is ApplicationType other && _tag == other._tag;

            public bool Equals(ApplicationType obj) => obj != null && _tag == obj._tag;

            public override bool Equals(object obj) => obj is ApplicationType other && Equals(other);
        }

        /// <summary>
        /// Six cases by _tag: tags 0 to 3 and 5 are shared instances without data, and tag 4 is the
        /// nested Application subclass carrying an ApplicationType. Equality, hashing and ordering
        /// compare tags first and then, for Application, the carried ApplicationType. Two
        /// separately created Application values with the same item are therefore equal.
        /// </summary>
        [Serializable]
        public class FileType : IEquatable<FileType>, IStructuralEquatable, IComparable<FileType>, IComparable, IStructuralComparable
        {
            internal readonly int _tag;

            internal FileType(int tag)
            {
                _tag = tag;
            }

            public static FileType Image { get; } = new FileType(0);
            public static FileType Video { get; } = new FileType(1);
            public static FileType Audio { get; } = new FileType(2);
            public static FileType Text { get; } = new FileType(3);
            /// <summary>
            /// Makes a new Application instance on every call, so compare with Equals, not
            /// reference equality.
            /// </summary>
            public static FileType NewApplication(ApplicationType item) => new Application(item);
            public static FileType Unknown { get; } = new FileType(5);

            public bool IsImage => Tag == 0;
            public bool IsVideo => Tag == 1;
            public bool IsAudio => Tag == 2;
            public bool IsText => Tag == 3;
            public bool IsApplication => Tag == 4;
            public bool IsUnknown => Tag == 5;

            public int Tag => _tag;

            public override string ToString()
            {
                switch (_tag)
                {
                    case 0: return "Image";
                    case 1: return "Video";
                    case 2: return "Audio";
                    case 3: return "Text";
                    // For Application, the item's ToString is appended, giving for example
                    // Application Pdf.
                    case 4: return "Application " + ((Application)this).item;
                    default: return "Unknown";
                }
            }

            public int CompareTo(FileType obj) => CompareTo(obj, LanguagePrimitives.GenericComparer);

            public int CompareTo(object obj) => CompareTo((FileType)obj);

            /// <summary>
            /// The tag difference decides first, so all Application values sort between Text and
            /// Unknown; equal tags of 4 fall through to comparing the items. The casts rely on tag
            /// 4 being set only by Application's constructor.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                var other = (FileType)obj;
                if (other == null)
                    return 1;
                if (_tag != other._tag)
                    return _tag - other._tag;
                if (Tag == 4)
                    return ((Application)this).item.CompareTo(((Application)other).item, comp);
                return 0;
            }

            /// <summary>
            /// Application values mix the item's hash with the shifted tag (4 &lt;&lt; 6 plus 4
            /// &gt;&gt; 2 is 257) and a fixed constant; other cases hash to their tag. Example: an
            /// Application of Word, whose hash is 1, gives -1640531527 + 1 + 257.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (Tag == 4)
                {
                    int hash = 4;
                    return -1640531527 + (((Application)this).item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                }
                return _tag;
            }

            public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (!(obj is FileType other) || _tag != other._tag)
                    return false;
                if (Tag == 4)
                    return ((Application)this).item.Equals(((Application)other).item, comp);
                return true;
            }

            public bool Equals(FileType obj)
            {
                if (obj == null || _tag != obj._tag)
                    return false;
                if (Tag == 4)
                    return ((Application)this).item.Equals(((Application)obj).item);
                return true;
            }

            public sealed override bool Equals(object obj) => obj is FileType other && Equals(other);

            /// <summary>
            /// Case 4 of FileType, holding the ApplicationType; created through
            /// FileType.NewApplication.
            /// </summary>
            [Serializable]
            public class Application : FileType
            {
                internal readonly ApplicationType item;

                internal Application(ApplicationType item) : base(4)
                {
                    this.item = item;
                }

                public ApplicationType Item => item;
            }
        }
    }
}
