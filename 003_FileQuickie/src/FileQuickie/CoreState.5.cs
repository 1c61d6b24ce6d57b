/*
 * Runs one file transfer over a WebRTC data channel: transferFromReadStream opens the read stream,
 * then withReadFileStream starts a string mailbox processor whose body, readFileLoop, reads the
 * file. forwardChannelMessages then points the channel's OnMessage at onDataChannelMessage, which
 * posts byte payloads to the write processor and read requests to the read processor. When
 * waitForClose completes, logTransferTotals reports the shared byte counters. Nested Using blocks
 * dispose the read processor and then the stream once that wait ends or fails. The two
 * FSharpRef<long> counters and the send function pass unchanged through every layer, so every part
 * of the transfer sees the same totals.
 */
using System;
using static FileQuickie.CoreTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static FileQuickie.Streams;

namespace FileQuickie
{
    public static partial class CoreState
    {
        // Waits for the next read request from the inbox and continues the read loop with it.
        internal static FSharpFunc<Unit, FSharpAsync<T>> receiveReadRequest<T>(
            TransferRequest transferRequest,
            FSharpFunc<byte[], FSharpAsync<Unit>> send,
            IStream readFileStream,
            FSharpMailboxProcessor<string> inbox,
            FSharpRef<long> totalBytesRead,
            byte[] slidingBuffer
        )
        {
            // Each time the returned function is applied, it waits on the inbox with no timeout,
            // because the null option means no timeout. The received string is passed to nz<T>
            // together with the same stream, counters and buffer, so one buffer serves every
            // request.
            return FuncConvert.FromFunc<Unit, FSharpAsync<T>>(_ =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                    inbox.Receive(null),
                    new nz<T>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer)
                )
            );
        }

        // Reads the file on a new thread, using a buffer of the requested chunk size.
        internal static FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>> readFileLoop(
            TransferRequest transferRequest,
            FSharpFunc<byte[], FSharpAsync<Unit>> send,
            FSharpRef<long> totalBytesRead,
            IStream readFileStream
        )
        {
            // Delay postpones the thread switch and the buffer allocation until the mailbox
            // processor runs this body. The ZeroCreate call gives a zero-filled array of exactly
            // ChunkSize bytes; ChunkSize 0 yields an empty array, and a negative size throws.
            return FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(inbox =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
                    ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                        FSharpAsync.SwitchToNewThread(),
                        FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(__ =>
                            awc<Unit>(transferRequest, send, readFileStream, inbox, totalBytesRead, ArrayModule.ZeroCreate<byte>(transferRequest.ChunkSize))
                        )
                    )
                ))
            );
        }

        // Binary data and encoded data go to the writer, any other text is a read request.
        internal static FSharpFunc<object, Unit> onDataChannelMessage(
            FSharpMailboxProcessor<byte[]> writeProcessor,
            FSharpMailboxProcessor<string> readProcessor
        )
        {
            return FuncConvert.FromFunc<object, Unit>(msg =>
            {
                // Raw binary frames go to the writer unchanged.
                if (msg is byte[] bytes)
                {
                    writeProcessor.Post(bytes);
                }
                else if (msg is string text)
                {
                    // A null option is None, meaning the text did not decode as URI-safe base64.
                    FSharpOption<byte[]> decoded = Shared.Security.FromURIBase64(text);
                    if (decoded != null)
                    {
                        writeProcessor.Post(decoded.Value);
                    }
                    else
                    {
                        // The first character is dropped, and only the remainder is posted as the
                        // read request.
                        readProcessor.Post(text.Substring(1));
                    }
                }
                // Unit is represented as null, so the handler returns nothing meaningful.
                return null;
            });
        }

        /// <summary>
        /// Logs a NewStreamRequested event whose TotalTransfered payload carries the bytes written,
        /// then the bytes read, then the time elapsed since startTime. The counters are read when
        /// the function runs, so they hold whatever was accumulated up to that point. If
        /// tryFileMimeType finds no type for the path, the MIME field falls back to an empty
        /// string.
        /// </summary>
        internal static FSharpFunc<Unit, FSharpAsync<Unit>> logTransferTotals(
            TransferRequest transferRequest,
            Guid requestId,
            Peer peer,
            FSharpRef<long> totalBytesRead,
            FSharpRef<long> totalBytesWritten,
            DateTime startTime
        )
        {
            return FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
            {
                logEvent.Invoke(Shared.EventType.NewStreamRequested(
                    requestId,
                    peer.DeviceId.Id,
                    OptionModule.DefaultValue<string>("", Config.tryFileMimeType(transferRequest.path)),
                    Shared.StreamRequestType.NewTotalTransfered(totalBytesWritten.contents, totalBytesRead.contents, DateTime.Now - startTime)
                ));
                // Zero is an async that completes with unit right away, so the logging step itself
                // has nothing to await.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            });
        }

        // Routes channel messages to the processors and logs the totals once the channel is closed.
        internal static FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>> forwardChannelMessages(
            WebRTC.RTCDataChannelBase dataChannel,
            TransferRequest transferRequest,
            FSharpAsync<Unit> waitForClose,
            Guid requestId,
            Peer peer,
            FSharpRef<long> totalBytesRead,
            FSharpRef<long> totalBytesWritten,
            DateTime startTime,
            FSharpMailboxProcessor<byte[]> writeProcessor
        )
        {
            return FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(readProcessor =>
            {
                // Assigning OnMessage replaces any handler set earlier on this channel. It is set
                // only after the read processor exists, because read requests are posted to that
                // processor.
                dataChannel.OnMessage = onDataChannelMessage(writeProcessor, readProcessor);
                // The totals are logged only once waitForClose completes normally. If that wait
                // faults, Bind passes the exception on and nothing is logged.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                    waitForClose,
                    logTransferTotals(transferRequest, requestId, peer, totalBytesRead, totalBytesWritten, startTime)
                );
            });
        }

        // Disposes the file stream and the read processor when the transfer is over.
        internal static FSharpFunc<IStream, FSharpAsync<Unit>> withReadFileStream(
            WebRTC.RTCDataChannelBase dataChannel,
            TransferRequest transferRequest,
            FSharpFunc<byte[], FSharpAsync<Unit>> send,
            FSharpAsync<Unit> waitForClose,
            Guid requestId,
            Peer peer,
            FSharpRef<long> totalBytesRead,
            FSharpRef<long> totalBytesWritten,
            DateTime startTime,
            FSharpMailboxProcessor<byte[]> writeProcessor
        )
        {
            // The outer Using owns the stream and the inner Using owns the read processor. When
            // the forwarding async ends, the processor is disposed first and the stream after it.
            return FuncConvert.FromFunc<IStream, FSharpAsync<Unit>>(readFileStream =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Using(
                    readFileStream,
                    FuncConvert.FromFunc<IStream, FSharpAsync<Unit>>(stream =>
                        ExtraTopLevelOperators.DefaultAsyncBuilder.Using(
                            FSharpMailboxProcessor<string>.Start(readFileLoop(transferRequest, send, totalBytesRead, stream), null),
                            forwardChannelMessages(dataChannel, transferRequest, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor)
                        )
                    )
                )
            );
        }

        /// <summary>
        /// Composes the whole read side of a transfer into one async. Nothing runs until the caller
        /// starts it.
        /// </summary>
        internal static FSharpAsync<Unit> transferFromReadStream(
            FSharpAsync<IStream> openReadFileStream,
            WebRTC.RTCDataChannelBase dataChannel,
            TransferRequest transferRequest,
            FSharpFunc<byte[], FSharpAsync<Unit>> send,
            FSharpAsync<Unit> waitForClose,
            Guid requestId,
            Peer peer,
            FSharpRef<long> totalBytesRead,
            FSharpRef<long> totalBytesWritten,
            DateTime startTime,
            FSharpMailboxProcessor<byte[]> writeProcessor
        )
        {
            // The stream is opened first. If openReadFileStream fails, no processor is started and
            // no handler is attached.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                openReadFileStream,
                withReadFileStream(dataChannel, transferRequest, send, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor)
            );
        }

        internal sealed partial class WriteProcessorBody : FSharpFunc<FSharpMailboxProcessor<byte[]>, FSharpAsync<Unit>>
        {
            /// <summary>
            /// These fields hold the values the write processor body works with. The two FSharpRef
            /// counters are held by reference, so updates made through them are visible to every
            /// other holder of the same refs.
            /// </summary>
            public WebRTC.RTCDataChannelBase dataChannel;
            public CoreModel model;
            public TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public Peer peer;
            public long permissions;
            public string path;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;

            /// <summary>
            /// The constructor stores each argument in the field of the same name, with no checks
            /// or copies.
            /// </summary>
            internal WriteProcessorBody(
                WebRTC.RTCDataChannelBase dataChannel,
                CoreModel model,
                TransferRequest transferRequest,
                FSharpFunc<byte[], FSharpAsync<Unit>> send,
                FSharpAsync<Unit> waitForClose,
                Guid requestId,
                Peer peer,
                long permissions,
                string path,
                FSharpRef<long> totalBytesRead,
                FSharpRef<long> totalBytesWritten,
                DateTime startTime
            )
            {
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.permissions = permissions;
                this.path = path;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
            }
        }
    }
}
