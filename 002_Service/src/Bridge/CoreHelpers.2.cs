/*
 * Runs the service side of the IPC protocol. One method starts the core in its working folder;
 * ClientSession serves a connected client's function calls over a pair of shared-memory queues;
 * StreamSession serves reads, writes, seeks and the like on one stream opened for that client.
 * Both sessions block on Dequeue and finish each request before taking the next. A client session
 * registers its queue pair in clients and shares streamIds with its stream sessions. Each side
 * removes its own entries under a lock, and when the client session ends it disposes the stream
 * queues, which ends those stream sessions.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Cloudtoid.Interprocess;
using Microsoft.FSharp.Collections;
using Shared;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static FileQuickie.Streams;
using IPCTypes = FileQuickie.CoreTypes.IPCTypes;
using QueuePair = System.Tuple<Cloudtoid.Interprocess.IPublisher, Cloudtoid.Interprocess.ISubscriber>;
using PageSequence = FSharp.Control.IAsyncEnumerable<System.Tuple<string, Shared.EntryMetadata>>;

namespace Bridge;

internal static partial class CoreHelpers
{
    static readonly FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

    internal sealed partial class EmptyAsync
    {
        /// <summary>
        /// Leaves the host's thread, then starts the core in the local application data's albevex folder (the one
        /// /Install prepares for the service account on Windows), made if missing.
        /// </summary>
        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // SpecialFolderOption.Create makes the application data folder if it is missing.
            string workingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "albevex");
            // Adds the albevex folder, and does nothing if it already exists.
            Directory.CreateDirectory(workingDir);
            // The core's startup is wrapped in Delay, so it is built only when the async runs,
            // which is after the switch to the thread pool rather than on the caller's thread.
            return AsyncPrimitives.MakeAsync(new SequentialAsync2(FSharpAsync.SwitchToThreadPool(), new ConstantAsync2(builder.Delay(new CoreStartupAsync(workingDir)))));
        }
    }

    internal sealed partial class ClientSession
    {
        /// <summary>
        /// Serves one client (IPCTypes has the protocol) a call at a time until it disconnects; then closes its queues
        /// and those of the streams it left open.
        /// </summary>
        internal void Invoke()
        {
            // The service publishes on the ServerQueue name and reads from the ClientQueue name,
            // both built from this client's id, so every client gets its own pair.
            QueuePair pair = new QueuePair(
                factory.CreatePublisher(new QueueOptions(IPCTypes.queueName(IPCTypes.ServerQueue, newClientId), IPCTypes.QueueCapacity)),
                factory.CreateSubscriber(new QueueOptions(IPCTypes.queueName(IPCTypes.ClientQueue, newClientId), IPCTypes.QueueCapacity)));
            // streamIds holds the queues of streams this client opened. sequenceIds holds the
            // listings started by List, each stored under its callBackId with an int that starts
            // at 0.
            Dictionary<Guid, QueuePair> streamIds = new Dictionary<Guid, QueuePair>();
            Dictionary<Guid, Tuple<int, PageSequence>> sequenceIds = new Dictionary<Guid, Tuple<int, PageSequence>>();
            lock (clients) clients[newClientId] = pair;
            try
            {
                while (true)
                {
                    string json = Encoding.UTF8.GetString(pair.Item2.Dequeue(CancellationToken.None).Span);
                    // Any message that does not decode to a Call ends the loop, and with it the
                    // session, going straight to the cleanup below.
                    if (DecodeJson<IPCTypes.IPCClientMessage>(json, json) is not IPCTypes.IPCClientMessage.Call call) break;
                    // A call that fails is logged and answered with null, as a failed login is.
                    FSharpAsync<object> asyncRes = builder.TryWith(builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<object>>(_ => Request(call, sequenceIds))),
                        FuncConvert.FromFunc<Exception, FSharpAsync<object>>(e => builder.Bind(LogErrorAsync(e), FuncConvert.FromFunc<Unit, FSharpAsync<object>>(_ => builder.Return<object>(null)))));
                    // RunSynchronously blocks until ResultAsyncDelayed's async finishes, so the
                    // next message is dequeued only after this call has been handled.
                    FSharpAsync.RunSynchronously(builder.Delay(new ResultAsyncDelayed(factory, pair.Item1, streamIds, call.callBackId, asyncRes)), null, null);
                }
            }
            catch (Exception e)
            {
                LogErrorDetailAsync(e);
            }
            finally
            {
                // Cleanup runs on every way out: a message that is not a Call, an exception from a
                // dequeue, or any other exception.
                lock (clients) clients.Remove(newClientId);
                DisposeQueuePair.Instance.Invoke(pair);
                // Disposing the stream queues makes each StreamSession's Dequeue throw
                // ObjectDisposedException, which ends that session. The lock is the same one
                // StreamSession takes when it removes its own entry.
                lock (streamIds) SeqModule.Iterate(DisposeQueuePair.Instance, streamIds.Values);
            }
        }

        FSharpAsync<object> Request(IPCTypes.IPCClientMessage.Call call, Dictionary<Guid, Tuple<int, PageSequence>> sequenceIds)
        {
            switch (call.funcName)
            {
                case IPCTypes.Functions.Login:
                    return builder.Delay(new AsyncBoxOperation<string>(FSharpAsync.FromContinuations(new LoginAttemptHandler(coreClient, call.args))));
                case IPCTypes.Functions.List:
                    // The listing is stored under the call's own callBackId, and that id is
                    // returned, so the client passes it back in later Page calls.
                    sequenceIds[call.callBackId] = Tuple.Create(0, coreClient.Model.VFS.EnumerateEntries(DecodeJson<string>(call.args, call.args), null, null, null, null, null));
                    return builder.Delay(new ReturnResultAsync(call.callBackId));
                case IPCTypes.Functions.Page:
                {
                    Tuple<Guid, FSharpOption<int>> page = DecodeJson<Tuple<Guid, FSharpOption<int>>>(call.args, call.args);
                    // An unknown listing id throws KeyNotFoundException here. Because Request runs
                    // inside the TryWith's Delay, the error is logged and the call is answered
                    // with null.
                    Tuple<int, PageSequence> sequence = sequenceIds[page.Item1];
                    // The int and the sequence are passed as refs, starting from the stored
                    // tuple's values, together with sequenceIds and the listing id.
                    return builder.Delay(new LoadPageAsync(sequenceIds, page.Item1, new object[] { page.Item1, page.Item2 },
                        new FSharpRef<int>(sequence.Item1), new FSharpRef<PageSequence>(sequence.Item2)));
                }
                case IPCTypes.Functions.Share:
                {
                    Tuple<string, long> share = DecodeJson<Tuple<string, long>>(call.args, call.args);
                    // Each Share call creates a new random Guid, so two Share calls for the same
                    // path send different ids. The single member carries the decoded long as its
                    // permissions.
                    coreClient.Dispatch(FileQuickie.CoreTypes.CoreMsg.NewAddMappedPath(Guid.NewGuid(), share.Item1, ListModule.Singleton(new ShareMember(new Member(Guid.Empty), share.Item2))));
                    // The answer is always null, whatever the dispatch does.
                    return builder.Delay(new ReturnResultAsync(null));
                }
                case IPCTypes.Functions.Open:
                    return builder.Delay(new AsyncBoxOperation<IStream>(coreClient.Model.VFS.OpenFile(DecodeJson<string>(call.args, call.args))));
                default:
                    // Any other function name is passed, with its raw JSON args, to
                    // InvokeFunctionAsync.
                    return builder.Delay(new InvokeFunctionAsync(coreClient, call.funcName, call.args));
            }
        }
    }

    internal sealed partial class StreamSession
    {
        /// <summary>Serves one open stream (IPCTypes has the opcodes) a request at a time until Close, or until its client leaves.</summary>
        internal void Invoke()
        {
            try
            {
                while (true)
                {
                    ReadOnlyMemory<byte> msg = sStreamClient.Dequeue(CancellationToken.None);
                    // An empty message gets op byte.MaxValue instead of an index past its end.
                    byte op = msg.IsEmpty ? byte.MaxValue : msg.Span[0];
                    if (op == IPCTypes.StreamOp.Close) break;
                    FSharpFunc<Unit, FSharpAsync<Unit>> request = op switch
                    {
                        IPCTypes.StreamOp.Read => new ReadDelayedAsync(stream, pStreamServer, arrayPool, msg),
                        IPCTypes.StreamOp.Write => new WriteDelayedAsync(stream, pStreamServer, msg),
                        IPCTypes.StreamOp.Flush => new FlushStreamDelayed(stream, pStreamServer),
                        IPCTypes.StreamOp.SetLength => new SetLengthDelayed(stream, pStreamServer, msg),
                        _ => null,
                    };
                    // Read, Write, Flush and SetLength each run to completion here before the next
                    // message is taken.
                    if (request != null)
                        FSharpAsync.RunSynchronously(builder.Delay(request), null, null);
                    else
                        try
                        {
                            // Seek needs no wait, so it is served here; any other opcode fails.
                            if (op != IPCTypes.StreamOp.Seek) throw new NotSupportedException($"Stream opcode {op}");
                            // Reads the eight bytes after the opcode in the machine's byte order;
                            // on a little-endian machine, 00 10 00 00 00 00 00 00 gives 4096. A
                            // message with fewer than eight bytes after the opcode throws and is
                            // answered with 1.
                            stream.Position = BitConverter.ToInt64(msg.Span.Slice(1));
                            // One status byte is the reply: 0 for success, and 1 from the catch
                            // below for any failure or unknown opcode.
                            pStreamServer.TryEnqueue(new byte[] { 0 });
                        }
                        catch (Exception)
                        {
                            pStreamServer.TryEnqueue(new byte[] { 1 });
                        }
                }
            }
            catch (ObjectDisposedException)
            {
                // The client's session ended and closed this stream's queues.
            }
            finally
            {
                lock (streamIds) streamIds.Remove(streamId);
                DisposeQueuePair.Instance.Invoke(new QueuePair(pStreamServer, sStreamClient));
                // This cleanup runs whether the loop ended by Close, by disposed queues, or by
                // another exception, which still propagates afterwards.
                stream.Close();
            }
        }
    }
}
