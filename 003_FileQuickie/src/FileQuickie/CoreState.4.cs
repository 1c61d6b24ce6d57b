/*
 * Drives both directions of a chunked transfer with hand-built F# async closures, each capturing
 * the state it needs and passing it on to the next step. On the sending side, nz decodes a JSON
 * ReadRequest and checks its range. It seeks the read stream and then loops ReadChunk, ReadBind,
 * SendChunk, SendBind and CountSentBytes until the stream position reaches the end of the range,
 * after which it re-enters awc. On the receiving side, nn switches to a new thread and starts awb,
 * while nj wraps a delayed ne body in a try-with through ni. Both sides share the running byte
 * count through one FSharpRef<long>.
 */
namespace FileQuickie
{
    public static partial class CoreState
    {
        internal sealed partial class ni : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.AsyncReturn>
        {
            /// <summary>
            /// Runs the stored computation through AsyncPrimitives.TryWith with CoreState.nh.azn as
            /// the handler, so an exception raised inside it goes to that handler instead of
            /// straight to the continuation.
            /// </summary>
            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
            {
                return Microsoft.FSharp.Control.AsyncPrimitives.TryWith<Microsoft.FSharp.Core.Unit>(ctxt, computation, CoreState.nh.azn);
            }
        }

        /// <summary>
        /// Closure that rebuilds the ne computation from its six captured values each time it is
        /// invoked, and wraps that computation in the ni try-with.
        /// </summary>
        internal sealed class nj : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public global::WebRTC.RTCDataChannelBase dataChannel;
            public global::FileQuickie.Streams.IStream writeFileStream;
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox;
            /// <summary>
            /// A reference cell rather than a plain long, so every closure built from the same
            /// transfer adds to and reads one shared counter.
            /// </summary>
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;

            internal nj(global::WebRTC.RTCDataChannelBase dataChannel, global::FileQuickie.Streams.IStream writeFileStream, Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt)
            {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // Delay defers building ne until the async actually runs, so the captured values
                // are read at start time and not when this closure is created.
                Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> body = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Microsoft.FSharp.Core.Unit>(new CoreState.ne(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt));
                // ni receives the delayed body as its computation, so failures from the whole ne
                // chain reach the handler.
                return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Microsoft.FSharp.Core.Unit>(new CoreState.ni(body));
            }
        }

        /// <summary>
        /// Continuation that ReceiveOnNewThread runs once the thread switch has finished; it is the
        /// entry point into awb.
        /// </summary>
        internal sealed class StartReceiveLoop : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public global::WebRTC.RTCDataChannelBase dataChannel;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public global::FileQuickie.Streams.IStream writeFileStream;
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox;

            internal StartReceiveLoop(global::WebRTC.RTCDataChannelBase dataChannel, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, global::FileQuickie.Streams.IStream writeFileStream, Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox)
            {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit _arg10)
            {
                // Starts awb with 0 and long.MaxValue as its last two arguments, the same
                // positions that nj carries as bytesWritten and flushAt.
                return CoreState.awb(dataChannel, writeFileStream, inbox, totalBytesRead, 0L, long.MaxValue);
            }
        }

        /// <summary>
        /// Sequences a unit async before a unit continuation by using AsyncPrimitives.Bind
        /// directly; ReceiveOnNewThread uses it to run the thread switch first.
        /// </summary>
        internal sealed class ReceiveBind : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.AsyncReturn>
        {
            public Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation;
            public Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder;

            internal ReceiveBind(Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
            {
                return Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Builds the receive start-up: the thread switch first, then StartReceiveLoop.
        /// </summary>
        internal sealed class ReceiveOnNewThread : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public global::WebRTC.RTCDataChannelBase dataChannel;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public global::FileQuickie.Streams.IStream writeFileStream;
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox;

            internal ReceiveOnNewThread(global::WebRTC.RTCDataChannelBase dataChannel, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, global::FileQuickie.Streams.IStream writeFileStream, Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox)
            {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // SwitchToNewThread moves the rest of the computation onto a dedicated thread, so
                // the loop that follows does not occupy a thread-pool thread.
                Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> switchThread = Microsoft.FSharp.Control.FSharpAsync.SwitchToNewThread();
                Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> receiveLoop = new CoreState.StartReceiveLoop(dataChannel, totalBytesRead, writeFileStream, inbox);
                // The order matters: because Bind runs switchThread before receiveLoop, awb starts
                // only after the thread switch.
                return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Microsoft.FSharp.Core.Unit>(new CoreState.ReceiveBind(switchThread, receiveLoop));
            }
        }

        /// <summary>
        /// Takes a byte-array MailboxProcessor and returns the async that serves it, which is the
        /// signature of a mailbox body; the processor itself arrives as inbox.
        /// </summary>
        internal sealed class nn : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]>, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public global::WebRTC.RTCDataChannelBase dataChannel;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public global::FileQuickie.Streams.IStream writeFileStream;

            internal nn(global::WebRTC.RTCDataChannelBase dataChannel, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, global::FileQuickie.Streams.IStream writeFileStream)
            {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Control.FSharpMailboxProcessor<byte[]> inbox)
            {
                // Delay ensures that nothing, including the thread switch, happens until the
                // returned async is started.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Microsoft.FSharp.Core.Unit>(new CoreState.ReceiveOnNewThread(dataChannel, totalBytesRead, writeFileStream, inbox));
            }
        }

        /// <summary>
        /// Async that completes at once by handing the stored stream to the success continuation,
        /// with no waiting and no exception path.
        /// </summary>
        internal sealed class ReturnStream : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<global::FileQuickie.Streams.IStream>, Microsoft.FSharp.Control.AsyncReturn>
        {
            public global::FileQuickie.Streams.IStream value;

            internal ReturnStream(global::FileQuickie.Streams.IStream value)
            {
                this.value = value;
            }

            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<global::FileQuickie.Streams.IStream> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Stateless factory kept as the single instance azo; it produces an async that yields a
        /// stream.
        /// </summary>
        internal sealed class np : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<global::FileQuickie.Streams.IStream>>
        {
            internal np()
            {
            }

            public override Microsoft.FSharp.Control.FSharpAsync<global::FileQuickie.Streams.IStream> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // A new NullStream is created on each Invoke, so separate runs never share a
                // stream instance.
                global::FileQuickie.Streams.IStream stream = new global::FileQuickie.Streams.NullStream();
                return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<global::FileQuickie.Streams.IStream>(new CoreState.ReturnStream(stream));
            }

            /// <summary>
            /// Shared singleton; the closure has no fields, so one instance serves every caller.
            /// </summary>
            internal static readonly CoreState.np azo = new CoreState.np();
        }

        /// <summary>
        /// Loop condition of the send While: it stays true while the read stream has not reached
        /// endPosition.
        /// </summary>
        internal sealed class HasMoreToSend : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, bool>
        {
            public global::FileQuickie.Streams.IStream readFileStream;
            public long endPosition;

            internal HasMoreToSend(global::FileQuickie.Streams.IStream readFileStream, long endPosition)
            {
                this.readFileStream = readFileStream;
                this.endPosition = endPosition;
            }

            public override bool Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // Reads the live Position on each check, so progress depends on every iteration
                // moving the position forward. For example, with endPosition 150 and a stream at
                // 148, the check is true; at 150 or beyond, it is false.
                return readFileStream.Position < endPosition;
            }
        }

        /// <summary>
        /// Runs after a chunk has been sent and adds that chunk's payload size to the shared
        /// counter.
        /// </summary>
        internal sealed class CountSentBytes : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public byte[] tBuf;

            internal CountSentBytes(Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, byte[] tBuf)
            {
                this.totalBytesRead = totalBytesRead;
                this.tBuf = tBuf;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit _arg16)
            {
                // Subtracts the 8-byte offset header, so only payload is counted. A 32-byte
                // message adds 24, and a 10-byte message adds 2.
                totalBytesRead.contents = totalBytesRead.contents + (tBuf.Length - 8);
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Bind that sequences the send of a chunk before CountSentBytes, so the counter grows only
        /// after the send's async has completed successfully.
        /// </summary>
        internal sealed class SendBind : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.AsyncReturn>
        {
            public Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation;
            public Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder;

            internal SendBind(Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
            {
                return Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Continuation that receives the byte count returned by ReadAsync and sends the header
        /// plus payload.
        /// </summary>
        internal sealed class SendChunk : Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public byte[] tBuf;
            public global::FileQuickie.Streams.IStream readFileStream;
            /// <summary>
            /// Stream position at which this chunk's read started; it matches the offset written in
            /// the header.
            /// </summary>
            public long position;

            internal SendChunk(Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, byte[] tBuf, global::FileQuickie.Streams.IStream readFileStream, long position)
            {
                this.send = send;
                this.totalBytesRead = totalBytesRead;
                this.tBuf = tBuf;
                this.readFileStream = readFileStream;
                this.position = position;
            }

            /// <summary>
            /// When read is positive, the field tBuf is resized in place, so the resized array is
            /// the one passed to send and to CountSentBytes. When read is 0 or less, the position
            /// is set by hand to the end of the chunk's range; otherwise HasMoreToSend would keep
            /// seeing the same position. For example, a zero read at position 100 with a 24-byte
            /// payload moves the position to 124.
            /// </summary>
            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(int read)
            {
                // A short read sends only the bytes read; past the end of the file the rest of the range goes as zeros
                if (read > 0) System.Array.Resize(ref tBuf, 8 + read);
                else readFileStream.Position = position + (tBuf.Length - 8);
                // Passes the whole buffer, header included, to the caller-supplied send function.
                Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> sending = send.Invoke(tBuf);
                // Captures tBuf after any resize, so the payload length counted is the length
                // actually sent.
                Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> afterSend = new CoreState.CountSentBytes(totalBytesRead, tBuf);
                return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Microsoft.FSharp.Core.Unit>(new CoreState.SendBind(sending, afterSend));
            }
        }

        /// <summary>
        /// Bind that feeds the int result of ReadAsync into SendChunk.
        /// </summary>
        internal sealed class ReadBind : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.AsyncReturn>
        {
            public Microsoft.FSharp.Control.FSharpAsync<int> computation;
            public Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder;

            internal ReadBind(Microsoft.FSharp.Control.FSharpAsync<int> computation, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
            {
                return Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, int>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Body of one loop iteration. It sizes a buffer for the next chunk, writes the offset
        /// header, reads the payload and hands off to SendChunk.
        /// </summary>
        internal sealed class ReadChunk : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public global::FileQuickie.CoreTypes.TransferRequest transferRequest;
            public Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send;
            public global::FileQuickie.Streams.IStream readFileStream;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public long endPosition;

            internal ReadChunk(global::FileQuickie.CoreTypes.TransferRequest transferRequest, Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send, global::FileQuickie.Streams.IStream readFileStream, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, long endPosition)
            {
                this.transferRequest = transferRequest;
                this.send = send;
                this.readFileStream = readFileStream;
                this.totalBytesRead = totalBytesRead;
                this.endPosition = endPosition;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // The position is captured once, before reading, because the read will move it and
                // the header and SendChunk both need the start offset.
                long position = readFileStream.Position;
                // ChunkSize covers the header, so the payload is at most ChunkSize - 8 and is cut
                // short at the end of the range. For example, with ChunkSize 32, a range of 100 to
                // 150 yields messages of 8+24 at 100, 8+24 at 124 and 8+min(2,24)=10 at 148. The
                // cast to int is bounded by ChunkSize.
                int chunkLength = (int)(8L + System.Math.Min(endPosition - position, (long)transferRequest.ChunkSize - 8L));
                // ZeroCreate fills the payload with zeros, so any bytes the read does not
                // overwrite go out as zeros.
                byte[] tBuf = Microsoft.FSharp.Collections.ArrayModule.ZeroCreate<byte>(chunkLength);
                // Header: file offset of the payload, 8 bytes little-endian
                for (int index = 0; index < 8; index++)
                {
                    // Shifting and masking writes the least significant byte first. For example,
                    // position 258 (0x102) gives bytes 02 01 00 00 00 00 00 00.
                    tBuf[index] = (byte)(position >> (index * 8) & 255L);
                }
                // Reads into the payload area just after the 8-byte header, asking for at most the
                // chunk's payload length.
                Microsoft.FSharp.Control.FSharpAsync<int> reading = readFileStream.ReadAsync(tBuf, 8, tBuf.Length - 8);
                Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> afterRead = new CoreState.SendChunk(send, totalBytesRead, tBuf, readFileStream, position);
                // The read must finish before SendChunk runs, because SendChunk sizes the message
                // from the read count.
                return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Microsoft.FSharp.Core.Unit>(new CoreState.ReadBind(reading, afterRead));
            }
        }

        /// <summary>
        /// Continuation that goes back into awc with the same captured state once a requested range
        /// has been sent.
        /// </summary>
        internal sealed class ContinueListening<TResult> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<TResult>>
        {
            public global::FileQuickie.CoreTypes.TransferRequest transferRequest;
            public Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send;
            public global::FileQuickie.Streams.IStream readFileStream;
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<string> inbox;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public byte[] slidingBuffer;

            internal ContinueListening(global::FileQuickie.CoreTypes.TransferRequest transferRequest, Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send, global::FileQuickie.Streams.IStream readFileStream, Microsoft.FSharp.Control.FSharpMailboxProcessor<string> inbox, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, byte[] slidingBuffer)
            {
                this.transferRequest = transferRequest;
                this.send = send;
                this.readFileStream = readFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.slidingBuffer = slidingBuffer;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<TResult> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // The same six values go back into awc unchanged, so state such as the shared
                // counter and slidingBuffer carries over between requests.
                return CoreState.awc<TResult>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer);
            }
        }

        /// <summary>
        /// Ignores its unit argument and returns a computation built ahead of time, letting
        /// TransferBind run an already-delayed async as its second step.
        /// </summary>
        internal sealed class ReturnComputation<TResult> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<TResult>>
        {
            public Microsoft.FSharp.Control.FSharpAsync<TResult> computation2;

            internal ReturnComputation(Microsoft.FSharp.Control.FSharpAsync<TResult> computation2)
            {
                this.computation2 = computation2;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<TResult> Invoke(Microsoft.FSharp.Core.Unit unitVar0)
            {
                return computation2;
            }
        }

        /// <summary>
        /// Bind that runs the unit-typed range send first and then the TResult-typed continuation,
        /// so the result type of the whole chain is whatever awc produces.
        /// </summary>
        internal sealed class TransferBind<TResult> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<TResult>, Microsoft.FSharp.Control.AsyncReturn>
        {
            public Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation1;
            public Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<TResult>> part2;

            internal TransferBind(Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> computation1, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<TResult>> part2)
            {
                this.computation1 = computation1;
                this.part2 = part2;
            }

            public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<TResult> ctxt)
            {
                return Microsoft.FSharp.Control.AsyncPrimitives.Bind<TResult, Microsoft.FSharp.Core.Unit>(ctxt, computation1, part2);
            }
        }

        /// <summary>
        /// Handles one string message: either it sends the requested byte range and then listens
        /// again, or it skips straight back to awc.
        /// </summary>
        internal sealed class nz<TResult> : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Control.FSharpAsync<TResult>>
        {
            public global::FileQuickie.CoreTypes.TransferRequest transferRequest;
            public Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send;
            public global::FileQuickie.Streams.IStream readFileStream;
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<string> inbox;
            public Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead;
            public byte[] slidingBuffer;

            internal nz(global::FileQuickie.CoreTypes.TransferRequest transferRequest, Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>> send, global::FileQuickie.Streams.IStream readFileStream, Microsoft.FSharp.Control.FSharpMailboxProcessor<string> inbox, Microsoft.FSharp.Core.FSharpRef<long> totalBytesRead, byte[] slidingBuffer)
            {
                this.transferRequest = transferRequest;
                this.send = send;
                this.readFileStream = readFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.slidingBuffer = slidingBuffer;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<TResult> Invoke(string msg)
            {
                // A null FSharpOption is None, so the decoder uses its default case strategy; only
                // the extra coders from Config.extra are supplied.
                Microsoft.FSharp.Core.FSharpOption<Thoth.Json.Net.CaseStrategy> caseStrategy = null;
                Microsoft.FSharp.Core.FSharpOption<Thoth.Json.Net.ExtraCoders> extraCoders = Microsoft.FSharp.Core.FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra);
                // The decoder is generated on each message, and decode errors come back as an
                // Error result rather than an exception.
                Microsoft.FSharp.Core.FSharpResult<global::FileQuickie.CoreTypes.ReadRequest, string> decoded = Thoth.Json.Net.Decode.fromString<global::FileQuickie.CoreTypes.ReadRequest>(Thoth.Json.Net.Decode.Auto.generateDecoder<global::FileQuickie.CoreTypes.ReadRequest>(caseStrategy, extraCoders), msg);
                if (decoded.IsOk)
                {
                    global::FileQuickie.CoreTypes.ReadRequest readRequest = decoded.ResultValue;
                    // Accepts only non-negative bfh and bfi whose sum fits in a long. For example,
                    // bfh = long.MaxValue - 10 with bfi = 20 is rejected and handled like a bad
                    // message.
                    if (readRequest.bfh >= 0L && readRequest.bfi >= 0L && readRequest.bfh <= long.MaxValue - readRequest.bfi)
                    {
                        // Seeks before the loop starts, because ReadChunk and HasMoreToSend both
                        // take the starting point from the stream's Position.
                        readFileStream.Position = readRequest.bfh;
                        // Cannot overflow thanks to the check above. For example, bfh 100 and bfi
                        // 50 give 150. With bfi 0, endPosition equals the start, so the loop body
                        // never runs and only listening resumes.
                        long endPosition = readRequest.bfh + readRequest.bfi;
                        // Send the requested range chunk by chunk, then wait for the next request
                        Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> sendRange = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.While(new CoreState.HasMoreToSend(readFileStream, endPosition), Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Microsoft.FSharp.Core.Unit>(new CoreState.ReadChunk(transferRequest, send, readFileStream, totalBytesRead, endPosition)));
                        // Delayed, so awc is not re-entered until the whole range has been sent.
                        Microsoft.FSharp.Control.FSharpAsync<TResult> listenAgain = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new CoreState.ContinueListening<TResult>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer));
                        // Wrapping the delayed computation lets it serve as the unit continuation
                        // of the bind.
                        Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<TResult>> afterRange = new CoreState.ReturnComputation<TResult>(listenAgain);
                        // Sending the range comes first and listening again comes second; an
                        // exception during the send skips the re-listen.
                        return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<TResult>(new CoreState.TransferBind<TResult>(sendRange, afterRange));
                    }
                }
                // Reached when decoding fails or the range is invalid: the message is dropped with
                // nothing sent, and awc is re-entered with the state unchanged.
                return CoreState.awc<TResult>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer);
            }
        }
    }
}
