/*
 * Streams file bytes over a peer data channel and defines two small tagged union types.
 * NetworkStream reads a byte range clamped to the known size. Its write path splits the caller's
 * bytes into chunks, each prefixed with an 8-byte little-endian file offset. Each chunk is sent as
 * raw binary, or as text encoded by Security.ToURIBase64, depending on the transfer's download
 * type. Both paths start from the shared position field, and only writing advances position and
 * extends size, after every chunk has gone out. PathState and UploadProgress order their cases by
 * tag first and print themselves through F#'s "%+A" structured formatting.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Reflection;
using FSharp.Control;
using System.Threading.Tasks;
using Fable.Remoting.DotnetClient;
using Shared;
using SIPSorcery.Net;

namespace FileQuickie
{
    public static partial class CoreTypes
    {
        /** <summary>
        * Provides a readable stream interface to a file which can be seek-ed across on demand
        * </summary>
        */
        public partial class NetworkStream
        {
            /** <summary>
            * Reads data into a buffer asynchronously.
            * </summary>
            */
            public async Task<int> AsyncRead(byte[] buffer, int offset, int count)
            {
                // Reads never run past size: with position 90, count 20 and size 100, readEnd is
                // 100 and readLength is 10. This method does not move position.
                var readPosition = position;
                var readEnd = readPosition + count < size ? readPosition + count : size;
                var readLength = (int)(readEnd - readPosition);

                // Request the part of the file we want
                if (readLength > 0)
                    await readRemote(offset, buffer, readPosition, readLength);

                // Returns what readAsync reports for the clamped range, even when readLength is 0
                // and no remote request was made.
                return await readAsync(readPosition, readEnd);
            }

            /** <summary> Sends data over the data channel </summary> */
            public async Task AsyncWrite(byte[] buffer, int offset, int count)
            {
                // endPosition is the absolute file offset one past the last byte to send, so the
                // chunk loop covers exactly count bytes.
                var startPosition = position;
                var endPosition = (position + count);

                // Binary transfers send chunk bytes as they are. Any other download type sends
                // them as a text message built by Security.ToURIBase64.
                Func<byte[], FSharpAsync<Unit>> send;
                if (transferRequest.downloadType.Equals(DownloadType.Binary))
                    send = dc.SendPeerBinary;
                else
                    send = (byte[] bytes) => this.dc.SendMsg(Security.ToURIBase64(bytes));

                // Sends the range one chunk at a time and awaits each send before building the
                // next, so chunks go out in file order.
                async Task writLargerSegment(long lockedPosition)
                {
                    var uPos = lockedPosition;
                    while (uPos < endPosition)
                    {
                        // Each chunk holds 8 header bytes plus at most ChunkSize - 8 payload
                        // bytes. With ChunkSize 1024 and count 2000 from position 0, the first
                        // chunk is 1024 bytes carrying 1016. The second is 992 bytes carrying 984,
                        // at offset 1016. ChunkSize must exceed 8 for uPos to advance.
                        var bufferLength = Math.Min((int)(8L + endPosition - uPos), transferRequest.ChunkSize);
                        var tBuf = new byte[bufferLength];

                        // Maps the absolute file position back to an index in the caller's buffer,
                        // counted from offset.
                        var bufferPos = (int)(uPos - lockedPosition) + offset;
                        var len = tBuf.Length - 8;
                        Array.Copy(buffer, bufferPos, tBuf, 8, len);

                        // Bytes 0–7 carry the chunk's absolute file offset, least significant byte
                        // first.
                        tBuf[0] = Convert.ToByte(uPos & 0xFFL);
                        tBuf[1] = Convert.ToByte(uPos >> 8 & 0xFFL);
                        tBuf[2] = Convert.ToByte(uPos >> 16 & 0xFFL);
                        tBuf[3] = Convert.ToByte(uPos >> 24 & 0xFFL);
                        tBuf[4] = Convert.ToByte(uPos >> 32 & 0xFFL);
                        tBuf[5] = Convert.ToByte(uPos >> 40 & 0xFFL);
                        tBuf[6] = Convert.ToByte(uPos >> 48 & 0xFFL);
                        tBuf[7] = Convert.ToByte(uPos >> 56 & 0xFFL);

                        await FSharpAsync.StartAsTask(send(tBuf), null, null);
                        // writtenSoFar counts payload bytes only, not the 8-byte headers.
                        this.writtenSoFar = this.writtenSoFar + (tBuf.Length - 8);
                        uPos = uPos + Convert.ToInt64(tBuf.Length - 8);
                    }
                }

                // Pass data to server using 2 methods, depending on transfer type: binary or text
                await writLargerSegment(startPosition);

                // Position and size change only after every chunk has been sent. If a send throws,
                // neither is updated.
                position = Convert.ToInt64(position + count);
                size = Math.Max(position, size);
            }
        }

        /// <summary>
        /// A two-case union whose values are the shared Loading and PageLoaded instances. Equality,
        /// hashing and ordering depend only on _tag.
        /// </summary>
        public sealed class PathState : IEquatable<PathState>, IStructuralEquatable, IComparable<PathState>, IComparable, IStructuralComparable
        {
            internal readonly int _tag;
            internal static readonly PathState _unique_Loading = new PathState(0);
            internal static readonly PathState _unique_PageLoaded = new PathState(1);

            internal PathState(int tag)
            {
                _tag = tag;
            }

            public static PathState Loading => _unique_Loading;

            public bool IsLoading => Tag == 0;

            public static PathState PageLoaded => _unique_PageLoaded;

            public bool IsPageLoaded => Tag == 1;

            public int Tag => _tag;

            public override string ToString()
            {
                // "%+A" renders the case through F#'s structured printer.
                var format = new PrintfFormat<FSharpFunc<PathState, string>, Unit, string, string, PathState>("%+A");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
            }

            public int CompareTo(PathState obj)
            {
                // A null PathState sorts before any instance. Otherwise Loading (tag 0) orders
                // before PageLoaded (tag 1).
                if (obj == null)
                    return 1;
                return _tag - obj._tag;
            }

            public int CompareTo(object obj)
            {
                // A null argument gives 1. An object of another type makes the cast throw
                // InvalidCastException.
                return CompareTo((PathState)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                // The comparer is ignored because the tag alone decides order.
                return CompareTo((PathState)obj);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // The hash is the tag, 0 or 1, which matches Equals.
                return _tag;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                return obj is PathState other && _tag == other._tag;
            }

            public bool Equals(PathState obj)
            {
                return obj != null && _tag == obj._tag;
            }

            public override bool Equals(object obj)
            {
                return obj is PathState other && Equals(other);
            }
        }

        public abstract partial class UploadProgress : IEquatable<UploadProgress>, IStructuralEquatable, IComparable<UploadProgress>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// The internal constructor means only types in this assembly can derive from
            /// UploadProgress.
            /// </summary>
            internal UploadProgress()
            {
            }

            public static UploadProgress NewZipping(double percent, string currentFile)
            {
                return new Zipping(percent, currentFile);
            }

            public bool IsZipping => this is Zipping;

            public static UploadProgress NewUploading(double percent, long bps)
            {
                return new Uploading(percent, bps);
            }

            public bool IsUploading => this is Uploading;

            /// <summary>
            /// Any instance that is not Uploading reports tag 0, so Zipping orders before
            /// Uploading.
            /// </summary>
            public int Tag => this is Uploading ? 1 : 0;

            public override string ToString()
            {
                var format = new PrintfFormat<FSharpFunc<UploadProgress, string>, Unit, string, string, UploadProgress>("%+A");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
            }

            public int CompareTo(UploadProgress obj)
            {
                if (obj == null)
                    return 1;

                var thisTag = Tag;
                var otherTag = obj.Tag;
                // Values of the same case are compared by CompareUploadProgress. Different cases
                // are ordered by tag difference.
                if (thisTag == otherTag)
                    return CompareUploadProgress(this, obj, null);
                return thisTag - otherTag;
            }

            public int CompareTo(object obj)
            {
                return CompareTo((UploadProgress)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                // Unlike the one-argument overload, this one passes the supplied comparer on to
                // CompareUploadProgress.
                var other = (UploadProgress)obj;
                if (other == null)
                    return 1;

                var thisTag = Tag;
                var otherTag = other.Tag;
                if (thisTag == otherTag)
                    return CompareUploadProgress(comp, this, other, null);
                return thisTag - otherTag;
            }
        }
    }
}
