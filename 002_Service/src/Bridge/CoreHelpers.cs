/*
 * Bridges a FileQuickie core client to other processes over Cloudtoid.Interprocess queues.
 * ServerListener broadcasts each core event to every registered client publisher, and it reads new
 * client ids from a listening queue and starts a ClientSession for each one. The function-call
 * helpers produce asyncs of boxed results. ResultAsyncDelayed sends each result back as JSON, or,
 * for an IStream, creates a dedicated queue pair and a StreamSession. The stream command handlers
 * flush, resize, write or read a stream and answer with a status byte. CoreStartupAsync builds the
 * dependencies, creates the core client, starts the listener, mounts the file system and then
 * waits indefinitely.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cloudtoid.Interprocess;
using static FileQuickie.Streams;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Thoth.Json.Net;
using CoreTypes = FileQuickie.CoreTypes;
using IPCTypes = FileQuickie.CoreTypes.IPCTypes;
using CoreState = FileQuickie.CoreState;
using AsyncSeq = FSharp.Control.AsyncSeq;
using ServiceClient = FileQuickie.CoreTypes.ICoreClient<FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreMsg>;
using CoreEvent = System.Tuple<FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreMsg>;
using Effects = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<FileQuickie.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using QueuePair = System.Tuple<Cloudtoid.Interprocess.IPublisher, Cloudtoid.Interprocess.ISubscriber>;
using PageEntry = System.Tuple<string, Shared.EntryMetadata>;
using PageSequence = FSharp.Control.IAsyncEnumerable<System.Tuple<string, Shared.EntryMetadata>>;
using LoginCallbacks = System.Tuple<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.OperationCanceledException, Microsoft.FSharp.Core.Unit>>;

namespace Bridge;

internal static partial class CoreHelpers
{
    /// <summary>
    /// Builds a Thoth auto decoder for T with the config's extra coders and parses the JSON text in
    /// args, returning the decoded value on success.
    /// </summary>
    internal static T DecodeJson<T>(string args, string msg)
    {
        FSharpResult<T, string> res =
            Decode.fromString(Decode.Auto.generateDecoder<T>(null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra)), args);
        // A decode error is thrown through the printf failure helper with the fixed message
        // "Error", so the Thoth error detail does not reach the caller.
        if (res.IsOk)
            return res.ResultValue;
        else
            return PrintfModule.PrintFormatToStringThenFail<T, T>(
                new PrintfFormat<T, Unit, string, T, Unit>("Error"));
    }

    /// <summary>
    /// Records the exception as an Error event with its message and stack trace, then prints "Error
    /// returning func" and the message to standard output. This logging happens when the method is
    /// called, not when the returned async runs. The empty async it returns lets it serve as a
    /// TryWith handler.
    /// </summary>
    internal static FSharpAsync<Unit> LogErrorAsync(Exception e)
    {
        EventType errorEvt = EventType.NewError(e.Message, e.StackTrace);
        CoreState.logEvent.Invoke(errorEvt);

        PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>
            pf = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error returning func %s");
        FSharpFunc<string, Unit> clo1 = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, pf);
        clo1.Invoke(e.Message);

        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }

    /// <summary>
    /// Works like LogErrorAsync, but the console output carries the message and then the stack
    /// trace on the next line. It also logs eagerly and returns an empty async.
    /// </summary>
    internal static FSharpAsync<Unit> LogErrorDetailAsync(Exception e)
    {
        EventType errorEvt = EventType.NewError(e.Message, e.StackTrace);
        CoreState.logEvent.Invoke(errorEvt);

        PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>
            pf = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>("Error: %s\n%s");
        FSharpFunc<string, FSharpFunc<string, Unit>> clo2 =
            PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, FSharpFunc<string, Unit>>>(Console.Out, pf);
        FSharpFunc<string, Unit> clo4 = clo2.Invoke(e.Message);
        clo4.Invoke(e.StackTrace);

        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }

    /// <summary>
    /// Turns an async of any result type into an async of object by binding the computation and
    /// returning its result boxed. The result can then be passed wherever an
    /// FSharpAsync&lt;object&gt; is expected, such as ResultAsyncDelayed's asyncRes.
    /// </summary>
    internal sealed class AsyncBoxOperation<T> : FSharpFunc<Unit, FSharpAsync<object>>
    {
        public FSharpAsync<T> computation;

        internal AsyncBoxOperation(FSharpAsync<T> computation)
        {
            this.computation = computation;
        }

        public override FSharpAsync<object> Invoke(Unit unitVar)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(computation,
                FuncConvert.FromFunc<T, FSharpAsync<object>>(res => ExtraTopLevelOperators.DefaultAsyncBuilder.Return<object>(res)));
        }
    }

    /// <summary>
    /// Runs one local-storage operation, chosen by funcName, against the core model's LocalStorage,
    /// decoding args as JSON. It yields the operation's result boxed as object.
    /// </summary>
    internal sealed class InvokeFunctionAsync : FSharpFunc<Unit, FSharpAsync<object>>
    {
        public ServiceClient coreClient;
        public string funcName;
        public string args;

        internal InvokeFunctionAsync(ServiceClient coreClient, string funcName, string args)
        {
            this.coreClient = coreClient;
            this.funcName = funcName;
            this.args = args;
        }

        public override FSharpAsync<object> Invoke(Unit unitVar)
        {
            // Storage is looked up from the client's model each time Invoke runs, not when this
            // object is built.
            CoreTypes.StringStorage storage = coreClient.Model.Dependencies.LocalStorage;
            object res;
            switch (funcName)
            {
                case "Get":
                    // For Get, args must be a JSON string: "\"theme\"" decodes to theme, which is
                    // then loaded.
                    res = storage.load.Invoke(DecodeJson<string>(args, args));
                    break;
                case "Set":
                {
                    // For Set, args decodes as a two-string tuple, which Thoth reads from a JSON
                    // array such as ["theme","dark"]. Item1 is the key and Item2 is the value
                    // passed to save.
                    Tuple<string, string> pair = DecodeJson<Tuple<string, string>>(args, args);
                    res = FSharpFunc<string, string>.InvokeFast<Unit>(storage.save, pair.Item1, pair.Item2);
                    break;
                }
                case "Clear":
                    // Clear takes unit, which is passed here as null.
                    res = storage.Clear.Invoke(null);
                    break;
                default:
                    // Any other function name throws MatchFailureException before an async is
                    // returned.
                    throw new MatchFailureException("C:\\Users\\Galvilin\\source\\repos\\SAFEFileQuickie\\src\\Service\\Service.Linux\\..\\Service\\FileQuickieService.fs", 172, 66);
            }

            // The storage call has already run synchronously above; the async only hands back its
            // result.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<object>(res);
        }
    }

    /// <summary>
    /// Loads the next page of a paged result sequence and updates the shared sequenceIds entry for
    /// callBackId, so repeated calls walk through the sequence page by page.
    /// </summary>
    internal sealed class LoadPageAsync : FSharpFunc<Unit, FSharpAsync<object>>
    {
        public Dictionary<Guid, Tuple<int, PageSequence>> sequenceIds;
        public Guid callBackId;
        public object[] args;
        public FSharpRef<int> pageNum;
        public FSharpRef<PageSequence> seq;

        internal LoadPageAsync(Dictionary<Guid, Tuple<int, PageSequence>> sequenceIds, Guid callBackId, object[] args, FSharpRef<int> pageNum, FSharpRef<PageSequence> seq)
        {
            this.sequenceIds = sequenceIds;
            this.callBackId = callBackId;
            this.args = args;
            this.pageNum = pageNum;
            this.seq = seq;
        }

        public override FSharpAsync<object> Invoke(Unit unitVar)
        {
            // args[1] must hold an int option; None selects a page size of 100.
            int pageSize = OptionModule.DefaultValue(100, (FSharpOption<int>)args[1]);
            // The page skips pageNum*pageSize entries and then takes pageSize. With page 2 and
            // size 100, entries 200 to 299 are collected into an array.
            FSharpAsync<PageEntry[]> loadPage =
                AsyncSeq.toArrayAsync(AsyncSeq.take(pageSize, AsyncSeq.skip(pageNum.Value * pageSize, seq.Value)));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(loadPage, FuncConvert.FromFunc<PageEntry[], FSharpAsync<object>>(page =>
            {
                // An empty page ends paging by removing the entry for this id. With 250 entries
                // and size 100, pages 0 and 1 are full, page 2 returns 50 entries and stores index
                // 3, and page 3 comes back empty and removes the entry.
                if (page.Length == 0)
                {
                    sequenceIds.Remove(callBackId);
                }
                else
                {
                    // A non-empty page, even a short one, stores the next index with the same
                    // sequence, so the end is only reported by the following call.
                    sequenceIds[callBackId] = new Tuple<int, PageSequence>(pageNum.Value + 1, seq.Value);
                }

                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<object>(page);
            }));
        }
    }

    /// <summary>
    /// Wraps an already computed value as an async of object, matching the shape of the other
    /// result producers.
    /// </summary>
    internal sealed class ReturnResultAsync : FSharpFunc<Unit, FSharpAsync<object>>
    {
        public object res;

        internal ReturnResultAsync(object res)
        {
            this.res = res;
        }

        public override FSharpAsync<object> Invoke(Unit unitVar)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<object>(res);
        }
    }

    /// <summary>
    /// Dispatches a LoginAttempt to the core with the LoginModel decoded from args. It gives the
    /// core two completions, and both report through the first callback of the supplied tuple.
    /// </summary>
    internal sealed class LoginAttemptHandler : FSharpFunc<LoginCallbacks, Unit>
    {
        public ServiceClient coreClient;
        public string args;

        internal LoginAttemptHandler(ServiceClient coreClient, string args)
        {
            this.coreClient = coreClient;
            this.args = args;
        }

        public override Unit Invoke(LoginCallbacks tupledArg)
        {
            FSharpFunc<string, Unit> onSuccess = tupledArg.Item1;
            // The no-argument completion reports null and the token completion reports the token,
            // both through Item1.
            coreClient.Dispatch(CoreTypes.CoreMsg.NewLoginAttempt(
                DecodeJson<LoginModel>(args, args),
                FuncConvert.FromAction(() => onSuccess.Invoke(null)),
                FuncConvert.FromAction<string>(token => onSuccess.Invoke(token))));
            // Unit is represented as null.
            return null;
        }
    }

    /// <summary>
    /// Flushes the stream and replies on the stream's publisher with one status byte: 0 once the
    /// flush completes, 1 if it throws.
    /// </summary>
    internal sealed class FlushStreamDelayed : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;
        public IPublisher pStreamServer;

        internal FlushStreamDelayed(IStream stream, IPublisher pStreamServer)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // Delay means the flush only starts when the async runs, so exceptions raised while
            // starting it reach the TryWith below instead of escaping Invoke.
            FSharpAsync<Unit> flush = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(delayArg =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(stream.FlushAsync(), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(flushed =>
                {
                    pStreamServer.TryEnqueue(new byte[] { 0 });
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }))));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(flush, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(exn =>
            {
                // Every exception is reduced to status byte 1; its details are neither sent nor
                // logged.
                pStreamServer.TryEnqueue(new byte[] { 1 });
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }
    }

    /// <summary>
    /// Resizes the stream to a length carried in the command message, replying with status 0 on
    /// success or 1 on any exception.
    /// </summary>
    internal sealed class SetLengthDelayed : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;
        public IPublisher pStreamServer;
        public ReadOnlyMemory<byte> msg;

        internal SetLengthDelayed(IStream stream, IPublisher pStreamServer, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            FSharpAsync<Unit> setLength = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(delayArg =>
            {
                // Byte 0 of msg is skipped, and the next eight bytes are read as an Int64 in
                // machine byte order. A message shorter than nine bytes makes BitConverter throw
                // inside Delay, which yields status 1.
                long length = BitConverter.ToInt64(msg.Span.Slice(1));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(stream.SetLengthAsync(length), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(lengthSet =>
                {
                    pStreamServer.TryEnqueue(new byte[] { 0 });
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(setLength, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(exn =>
            {
                pStreamServer.TryEnqueue(new byte[] { 1 });
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }
    }

    /// <summary>
    /// Writes everything after the first byte of msg to the stream, replying with status 0 on
    /// success or 1 on failure.
    /// </summary>
    internal sealed class WriteDelayedAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;
        public IPublisher pStreamServer;
        public ReadOnlyMemory<byte> msg;

        internal WriteDelayedAsync(IStream stream, IPublisher pStreamServer, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // The span is copied to an array and written from offset 1 for Length-1 bytes. A
            // 5-byte message writes 4 bytes, and a 1-byte message writes nothing.
            FSharpAsync<Unit> write = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(delayArg =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(stream.WriteAsync(msg.Span.ToArray(), 1, msg.Span.Length - 1), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(written =>
                {
                    pStreamServer.TryEnqueue(new byte[] { 0 });
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }))));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(write, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(exn =>
            {
                pStreamServer.TryEnqueue(new byte[] { 1 });
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }
    }

    /// <summary>
    /// Reads up to a requested byte count from the stream into a pooled buffer and sends back the
    /// outcome as several queue messages, or status 1 on any failure.
    /// </summary>
    internal sealed class ReadDelayedAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;
        public IPublisher pStreamServer;
        public ArrayPool<byte> arrayPool;
        public ReadOnlyMemory<byte> msg;

        internal ReadDelayedAsync(IStream stream, IPublisher pStreamServer, ArrayPool<byte> arrayPool, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.arrayPool = arrayPool;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            FSharpAsync<Unit> readChunk = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(delayArg =>
            {
                // The requested count is the Int32 in bytes 1 to 4 of msg, in machine byte order.
                int count = BitConverter.ToInt32(msg.Span.Slice(1));
                // Counts below 0 or above 6400 times chunkSize, the capacity given to each stream
                // queue, are rejected. The throw lands in the TryWith and produces status 1.
                if (count < 0 || count > 6400L * FileQuickie.Config.chunkSize)
                    throw new ArgumentOutOfRangeException(nameof(msg));
                // Rent may return a larger array, but only count bytes are requested from the
                // stream.
                byte[] buffer = arrayPool.Rent(count);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(stream.ReadAsync(buffer, 0, count), FuncConvert.FromFunc<int, FSharpAsync<Unit>>(read =>
                {
                    // A successful read is answered with three messages in this order: status 0,
                    // the number of bytes read as a 4-byte Int32, then exactly that many bytes. A
                    // read of 0 bytes sends an empty third message.
                    pStreamServer.TryEnqueue(new byte[] { 0 });
                    pStreamServer.TryEnqueue(BitConverter.GetBytes(read));
                    pStreamServer.TryEnqueue(new ReadOnlySpan<byte>(buffer, 0, read));

                    // The buffer goes back to the pool only after its bytes have been enqueued.
                    arrayPool.Return(buffer);

                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(readChunk, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(exn =>
            {
                pStreamServer.TryEnqueue(new byte[] { 1 });
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }
    }

    internal sealed partial class StreamSession
    {
        /// <summary>
        /// Registry of stream queue pairs keyed by stream id. ResultAsyncDelayed adds to it while
        /// holding a lock on the dictionary.
        /// </summary>
        public Dictionary<Guid, QueuePair> streamIds;
        public IStream stream;
        public Guid streamId;
        /// <summary>
        /// The publisher on the tmss- queue and the subscriber on the tmcs- queue that
        /// ResultAsyncDelayed created for this stream.
        /// </summary>
        public IPublisher pStreamServer;
        public ISubscriber sStreamClient;
        /// <summary>
        /// A pool created separately for this stream by ResultAsyncDelayed.
        /// </summary>
        public ArrayPool<byte> arrayPool;

        public StreamSession(Dictionary<Guid, QueuePair> streamIds, IStream stream, Guid streamId, IPublisher pStreamServer, ISubscriber sStreamClient, ArrayPool<byte> arrayPool)
        {
            this.streamIds = streamIds;
            this.stream = stream;
            this.streamId = streamId;
            this.pStreamServer = pStreamServer;
            this.sStreamClient = sStreamClient;
            this.arrayPool = arrayPool;
        }
    }

    /// <summary>
    /// Waits for a function result and delivers it to the client on pServer under callBackId. An
    /// IStream result opens a dedicated stream channel; any other result is sent as JSON.
    /// </summary>
    internal sealed class ResultAsyncDelayed : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public QueueFactory factory;
        public IPublisher pServer;
        public Dictionary<Guid, QueuePair> streamIds;
        public Guid callBackId;
        public FSharpAsync<object> asyncRes;

        internal ResultAsyncDelayed(QueueFactory factory, IPublisher pServer, Dictionary<Guid, QueuePair> streamIds, Guid callBackId, FSharpAsync<object> asyncRes)
        {
            this.factory = factory;
            this.pServer = pServer;
            this.streamIds = streamIds;
            this.callBackId = callBackId;
            this.asyncRes = asyncRes;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            FSharpFunc<object, FSharpAsync<Unit>> callback = FuncConvert.FromFunc<object, FSharpAsync<Unit>>(res =>
            {
                // Every result is first printed to standard output with %A formatting.
                PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<object, Unit>>(Console.Out,
                    new PrintfFormat<FSharpFunc<object, Unit>, TextWriter, Unit, Unit, object>("FuncRes: %A")).Invoke(res);

                FSharpAsync<Unit> sendResult = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(delayArg =>
                {
                    if (res is IStream stream)
                    {
                        // Each stream gets a fresh Guid, and the first hyphen-separated group of
                        // it (eight hex digits) names both queues. tmss- is used for the publisher
                        // and tmcs- for the subscriber, and each queue holds 6400 times chunkSize
                        // bytes.
                        Guid streamId = Guid.NewGuid();

                        QueueOptions pStreamServerOptions = new QueueOptions(
                            "tmss-" + streamId.ToString().Split('-')[0], 6400L * FileQuickie.Config.chunkSize);
                        QueueOptions sStreamClientOptions = new QueueOptions(
                            "tmcs-" + streamId.ToString().Split('-')[0], 6400L * FileQuickie.Config.chunkSize);

                        IPublisher pStreamServer = factory.CreatePublisher(pStreamServerOptions);
                        ISubscriber sStreamClient = factory.CreateSubscriber(sStreamClientOptions);
                        // The pair is registered under the dictionary lock before the session
                        // starts and before the stream id is sent.
                        lock (streamIds) streamIds.Add(streamId, new QueuePair(pStreamServer, sStreamClient));

                        // Each stream gets its own ArrayPool.
                        ArrayPool<byte> arrayPool = ArrayPool<byte>.Create();

                        // The session runs on the thread pool, and this async does not wait for
                        // it.
                        Task.Run(new StreamSession(streamIds, stream, streamId, pStreamServer, sStreamClient, arrayPool).Invoke);

                        IPCTypes.IPCServerMessage msgToClient = IPCTypes.IPCServerMessage.NewFuncSuccessStream(callBackId, streamId);
                        // The client receives FuncSuccessStream with the call id and the new
                        // stream id, encoded as indented JSON and sent as bytes.
                        pServer.TryEnqueue(Encoding.Default.GetBytes(Encode.Auto.toString(4, msgToClient, null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra), null)));

                        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                    }

                    // Other results are encoded with a cached encoder for their runtime type, and
                    // null becomes the JSON literal null. This JSON text is then embedded as a
                    // string inside FuncSuccess.
                    string jsonRes = res == null
                        ? "null"
                        : Encode.toString(4, Encode.AutoModule.LowLevel.generateEncoderCached<object>(res.GetType(), null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra), null).Invoke(res));
                    IPCTypes.IPCServerMessage resultMsg = IPCTypes.IPCServerMessage.NewFuncSuccess(callBackId, jsonRes);
                    pServer.TryEnqueue(Encoding.Default.GetBytes(Encode.Auto.toString(4, resultMsg, null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra), null)));

                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));

                // Failures while encoding or enqueuing are logged and swallowed.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(sendResult, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(LogErrorAsync));
            });

            // A failure of asyncRes itself happens before the callback runs and is not caught
            // here, so it propagates to whoever runs this async.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(asyncRes, callback);
        }
    }

    /// <summary>
    /// Disposes a queue pair, publisher first and then subscriber. It holds no state, so one shared
    /// Instance serves every call.
    /// </summary>
    internal sealed class DisposeQueuePair : FSharpFunc<QueuePair, Unit>
    {
        internal static readonly DisposeQueuePair Instance = new DisposeQueuePair();

        public override Unit Invoke(QueuePair tupledArg)
        {
            IPublisher publisher = tupledArg.Item1;
            ISubscriber subscriber = tupledArg.Item2;
            publisher.Dispose();
            subscriber.Dispose();
            return null;
        }
    }

    internal sealed partial class ClientSession
    {
        public ServiceClient coreClient;
        /// <summary>
        /// Client queue pairs keyed by client id; ServerListener enumerates this same dictionary
        /// when it broadcasts.
        /// </summary>
        public Dictionary<Guid, QueuePair> clients;
        public QueueFactory factory;
        public Guid newClientId;

        public ClientSession(ServiceClient coreClient, Dictionary<Guid, QueuePair> clients, QueueFactory factory, Guid newClientId)
        {
            this.coreClient = coreClient;
            this.clients = clients;
            this.factory = factory;
            this.newClientId = newClientId;
        }
    }

    /// <summary>
    /// Runs the service's accept loop and broadcasts core events to connected clients. Invoke
    /// blocks until the listener fails.
    /// </summary>
    internal sealed class ServerListener
    {
        public ServiceClient coreClient;

        public ServerListener(ServiceClient coreClient)
        {
            this.coreClient = coreClient;
        }

        internal void Invoke()
        {
            // Shared with every ClientSession started below. The event handler reads this
            // dictionary's values under a lock on it.
            Dictionary<Guid, QueuePair> clients = new Dictionary<Guid, QueuePair>();

            // Each core event, a tuple of old model, new model and message, becomes an Events
            // message built from the new model's IPC form and the message.
            CommonExtensions.AddToObservable<CoreEvent>(coreClient.Events, FuncConvert.FromAction<CoreEvent>(tupledArg =>
            {
                CoreTypes.CoreModel newModel = tupledArg.Item2;
                CoreTypes.CoreMsg msg = tupledArg.Item3;

                IPCTypes.IPCServerMessage msgToClients = IPCTypes.IPCServerMessage.NewEvents(IPCTypes.coreModelToIPC(newModel), msg);
                Dictionary<Guid, QueuePair>.ValueCollection values = clients.Values;
                // The values collection is a live view of the dictionary. Enumerating it under the
                // lock keeps other code that locks clients from changing it mid-broadcast.
                lock (clients) foreach (QueuePair t in values)
                {
                    // The message is encoded again for each client. An exception for one client is
                    // logged, and the loop moves on to the rest.
                    try
                    {
                        IPublisher client = t.Item1;
                        bool enqueued = client.TryEnqueue(Encoding.Default.GetBytes(Encode.Auto.toString(4, msgToClients, null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra), null)));
                    }
                    catch (Exception ex)
                    {
                        // The returned async is discarded because the logging already happened
                        // when the method was called.
                        LogErrorDetailAsync(ex);
                    }
                }
            }));

            QueueFactory factory = new QueueFactory();

            Console.WriteLine("Starting server");
            // The listening queue is named tmsl and has a capacity of 1048576 bytes (1 MiB).
            QueueOptions options = new QueueOptions("tmsl", 1048576L);
            try
            {
                ISubscriber server = factory.CreateSubscriber(options);

                Console.WriteLine("Server listening");

                while (true)
                {
                    // Dequeue blocks without a cancellation token, so this loop runs until an
                    // exception.
                    ReadOnlyMemory<byte> guidBytes = server.Dequeue(CancellationToken.None);
                    // Each message must be exactly 16 bytes forming a client Guid. Any other
                    // length makes the Guid constructor throw, which ends the loop.
                    Guid readGuid = new Guid(guidBytes.Span);
                    // Each ClientSession runs on the thread pool, so the loop can keep accepting
                    // new ids.
                    Task.Run(new ClientSession(coreClient, clients, factory, readGuid).Invoke);
                }
            }
            catch (Exception e)
            {
                // Any failure stops listening permanently: it is logged as an Error event and
                // printed, and then Invoke returns. The event subscription made above stays in
                // place.
                EventType errorEvt = EventType.NewError(e.Message, e.StackTrace);
                CoreState.logEvent.Invoke(errorEvt);

                Console.WriteLine("Error " + e.Message);
            }
        }
    }

    /// <summary>
    /// Starts the whole service. It builds the core's dependencies from workingDir and the current
    /// platform, creates the core client, starts the listener, mounts the file system and then
    /// waits until cancelled.
    /// </summary>
    internal sealed class CoreStartupAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public string workingDir;

        internal CoreStartupAsync(string workingDir)
        {
            this.workingDir = workingDir;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // Settings are persisted as text in settings.json inside workingDir.
            CoreTypes.StringStorage ss = CoreTypes.createFileStringStorage(Path.Combine(workingDir, "settings.json"));

            // Notifications posted by the core go to a mailbox processor whose handler does
            // nothing.
            FSharpMailboxProcessor<CoreTypes.Notification> notifications =
                FileQuickie.DependenciesImplementation.notificationProcessor<CoreTypes.Notification>(
                    FuncConvert.FromAction<CoreTypes.Notification>(notification => { }), 3.0);

            DeviceType device;
            // Windows, macOS and Linux are checked in that order; any other OS reports Unknown.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                device = DeviceType.Windows;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                device = DeviceType.MacOS;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                device = DeviceType.Linux;
            }
            else
            {
                device = DeviceType.Unknown;
            }

            // Joins the framework, OS architecture, process architecture, runtime identifier and
            // OS description, separated by commas.
            string platform = string.Format("{0}, {1}, {2}, {3}, {4}",
                RuntimeInformation.FrameworkDescription,
                RuntimeInformation.OSArchitecture.ToString(),
                RuntimeInformation.ProcessArchitecture.ToString(),
                RuntimeInformation.RuntimeIdentifier,
                RuntimeInformation.OSDescription);

            // The arguments are positional: the storage, a machine-name getter, the notification
            // poster, a file system factory that returns Some for every path, a no-op text action,
            // the device type and the platform string.
            CoreTypes.Dependencies dependencies = new CoreTypes.Dependencies(
                ss,
                FuncConvert.FromFunc<string>(() => Environment.MachineName),
                FuncConvert.FromAction<CoreTypes.Notification>(notification => notifications.Post(notification)),
                FuncConvert.FromFunc<string, FSharpOption<FileQuickie.Dependencies.IFileSystem>>(path =>
                    FSharpOption<FileQuickie.Dependencies.IFileSystem>.Some(FileQuickie.FileSystem.FS(path, FuncConvert.FromAction(() => { })))),
                FuncConvert.FromAction<string>(text => { }),
                device,
                platform);

            // The core client is driven by CoreState's init, update and dispose functions.
            ServiceClient coreClient = FileQuickie.CoreClient.createCoreClient<CoreTypes.Dependencies, CoreTypes.CoreModel, CoreTypes.CoreMsg>(
                dependencies,
                FuncConvert.FromFunc<CoreTypes.Dependencies, Tuple<CoreTypes.CoreModel, Effects>>(deps => CoreState.init(deps)),
                FuncConvert.FromFunc<CoreTypes.CoreMsg, CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, Effects>>((msg, model) => CoreState.update(msg, model)),
                FuncConvert.FromAction<CoreTypes.CoreModel>(model => CoreState.dispose(model)));

            // ServerListener.Invoke blocks inside its loop, so it runs on the thread pool instead
            // of within this async.
            Task.Run(new ServerListener(coreClient).Invoke);

            // Registers a cancellation callback that disposes the core client. The registration
            // handle is ignored, so the callback stays registered while the workflow waits below.
            FSharpAsync<Unit> onCancel = FSharpAsync.Ignore(FSharpAsync.OnCancel(FuncConvert.FromAction(() =>
            {
                Console.WriteLine("Cancelled");
                ((IDisposable)coreClient).Dispose();
            })));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(onCancel, FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(cancelRegistered =>
            {
                AppDomain eventTarget = AppDomain.CurrentDomain;
                // The ProcessExit handler that stops the core is added before Mount, so it is
                // already in place if mounting throws.
                eventTarget.ProcessExit += (sender, eventArgs) =>
                {
                    Console.WriteLine("Stopping Core");
                    ((IDisposable)coreClient).Dispose();
                    Console.WriteLine("Stopped");
                };

                Service.FileQuickieFileSystem fqfs = new Service.FileQuickieFileSystem(coreClient);
                fqfs.Mount();

                Console.WriteLine("Mounted");

                eventTarget = AppDomain.CurrentDomain;
                // A second ProcessExit handler unmounts the file system by disposing it.
                eventTarget.ProcessExit += (sender, eventArgs) =>
                {
                    Console.WriteLine("Unmounting");
                    ((IDisposable)fqfs).Dispose();
                    Console.WriteLine("Unmounted");
                };

                // Sleeping with Timeout.Infinite keeps the workflow alive. It ends only through
                // cancellation, which triggers the callback registered above.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Sleep(Timeout.Infinite), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(waited =>
                {
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }));
        }
    }

    /// <summary>
    /// A continuation that ignores its unit argument and returns the same stored async on every
    /// call.
    /// </summary>
    internal sealed class ConstantAsync2 : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public FSharpAsync<Unit> computation2;

        internal ConstantAsync2(FSharpAsync<Unit> computation2)
        {
            this.computation2 = computation2;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar0)
        {
            return computation2;
        }
    }

    /// <summary>
    /// A low-level sequencing step. Within the given async activation, it runs computation1 and
    /// then passes its unit result to part2 through AsyncPrimitives.Bind.
    /// </summary>
    internal sealed class SequentialAsync2 : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
        public FSharpAsync<Unit> computation1;
        public FSharpFunc<Unit, FSharpAsync<Unit>> part2;

        internal SequentialAsync2(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<Unit>> part2)
        {
            this.computation1 = computation1;
            this.part2 = part2;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
        {
            return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation1, part2);
        }
    }

    internal sealed partial class EmptyAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        internal static readonly EmptyAsync Instance = new EmptyAsync();
    }

    /// <summary>
    /// A worker whose body is the async produced by EmptyAsync.Instance. Exceptions are logged with
    /// message and stack trace and then swallowed, so the worker still completes normally.
    /// </summary>
    internal sealed class QuickieServiceWorker : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        internal static readonly QuickieServiceWorker Instance = new QuickieServiceWorker();

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // Delay defers building the body until the worker runs, so exceptions thrown while
            // building it are caught as well.
            FSharpAsync<Unit> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(EmptyAsync.Instance);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(work, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(LogErrorDetailAsync));
        }
    }
}
