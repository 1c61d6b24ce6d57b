/*
 * Adapts between .NET Stream objects and the library's Streams.IStream in both directions.
 * SystemStreamStream presents a Stream as an IStream whose async members are deferred F#
 * computations that touch the stream only when run. IStreamWrapper presents an IStream as a Stream
 * whose synchronous members block on those computations. Together they let code written against
 * either interface use the other.
 */
using FileQuickie;
using FileQuickie.Dependencies;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.IO;
using System.IO.Compression;

namespace FileQuickie {
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class StreamExtensions {
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class SystemStreamStream : Streams.IStream {

            /// <summary>
            /// The wrapped stream; every member forwards to it, and Close closes it.
            /// </summary>
            internal Stream stream;

            /// <summary>
            /// Optional path given with the stream at construction.
            /// </summary>
            internal FSharpOption<string> path;

            /// <summary>
            /// Running byte total for streams that cannot seek; starts at 0, so reading 100 then 50
            /// bytes leaves it at 150.
            /// </summary>
            internal long _position;

            public SystemStreamStream(Stream stream, FSharpOption<string> path) {
                this.stream = stream;
                this.path = path;
            }

            public override long Length => this.stream.Length;

            public override long Position {
                // Seekable streams report their own position; others report the running total.
                get => this.stream.CanSeek ? this.stream.Position : this._position;
                // A stream that cannot seek keeps its running total, so a set is ignored.
                set {
                    if (this.stream.CanSeek) {
                        this.stream.Position = value;
                    }
                }
            }

            public override void Close() {
                this.stream.Close();
            }

            public override FSharpAsync<Unit> SetLengthAsync(long v) {
                // Delay defers SetLength until the async is started, not when this method is
                // called.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar => {
                    this.stream.SetLength(v);
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }

            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar =>
                    ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Unit>(
                        FSharpAsync.AwaitTask(this.stream.WriteAsync(buffer, offset, count)),
                        FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_arg1 => {
                            // Adds the requested count once the write task finishes, since a write
                            // consumes all of it.
                            if (!this.stream.CanSeek) {
                                this._position = this._position + count;
                            }
                            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                        }))));
            }

            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<int>>(unitVar =>
                    ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<int, int>(
                        FSharpAsync.AwaitTask<int>(this.stream.ReadAsync(buffer, offset, count)),
                        FuncConvert.FromFunc<int, FSharpAsync<int>>(read => {
                            // Adds the bytes actually read, which may be fewer than count; a read
                            // of 0 at the end leaves the total unchanged.
                            if (!this.stream.CanSeek) {
                                this._position = this._position + read;
                            }
                            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(read);
                        }))));
            }

            public override FSharpAsync<Unit> FlushAsync() {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar =>
                    FSharpAsync.AwaitTask(this.stream.FlushAsync())));
            }
        }

        /// <summary>
        /// Stream view of an IStream for code that expects System.IO.Stream.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class IStreamWrapper : Stream {

            public IStreamWrapper(Streams.IStream stream) {
                this.stream = stream;
            }

            /// <summary>
            /// All three capability flags report true whatever the wrapped IStream supports.
            /// </summary>
            public override bool CanRead => true;

            public override bool CanSeek => true;

            public override bool CanWrite => true;

            public override long Length => this.stream.Length;

            public override long Position {
                get => this.stream.Position;
                set => this.stream.Position = value;
            }

            public override void Flush() {
                // RunSynchronously blocks the calling thread until the async flush completes.
                FSharpAsync.RunSynchronously(this.stream.FlushAsync(), null, null);
            }

            public override int Read(byte[] buffer, int offset, int count) {
                // Returns the count from the wrapped ReadAsync, so 0 signals end of data as Stream
                // callers expect.
                return FSharpAsync.RunSynchronously(this.stream.ReadAsync(buffer, offset, count), null, null);
            }

            public override void SetLength(long value) {
                FSharpAsync.RunSynchronously(this.stream.SetLengthAsync(value), null, null);
            }

            public override void Write(byte[] buffer, int offset, int count) {
                FSharpAsync.RunSynchronously(this.stream.WriteAsync(buffer, offset, count), null, null);
            }

            public override long Seek(long offset, SeekOrigin origin) {
                // Each origin is turned into an absolute position. With Length 1000, End with
                // offset -10 gives 990; from position 200, Current with offset 50 gives 250.
                switch (origin) {
                    case SeekOrigin.Begin:
                        {
                            this.stream.Position = offset;
                        }
                        break;
                    case SeekOrigin.Current:
                        {
                            this.stream.Position = this.stream.Position + offset;
                        }
                        break;
                    case SeekOrigin.End:
                        {
                            this.stream.Position = this.stream.Length + offset;
                        }
                        break;
                    // A SeekOrigin value outside the three named ones throws
                    // MatchFailureException.
                    default:
                        throw new MatchFailureException("C:\\Users\\Galvilin\\source\\repos\\SAFEFileQuickie\\src\\Library\\Streams.Dotnet.fs", 69, 14);
                }

                // Reads the position back from the wrapped IStream. Over a non-seekable
                // SystemStreamStream, the set was ignored, so this returns the running total
                // rather than the requested offset.
                return this.stream.Position;
            }

            /// <summary>
            /// The adapted IStream, set by the constructor.
            /// </summary>
            internal Streams.IStream stream;
        }
    }

}
