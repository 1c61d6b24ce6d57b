using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Shared;

namespace FileQuickie
{
    public static partial class CoreTypes
    {
        /// <summary>
        /// What the service and a UI client say to each other over named queues (Cloudtoid.Interprocess, in the temp folder).
        /// 1. The client makes its two queues, queueName(ServerQueue, id) to read and queueName(ClientQueue, id) to write,
        ///    both of QueueCapacity, then sends its id (Guid.ToByteArray, 16 bytes) on ListenQueue.
        /// 2. It writes IPCClientMessage and reads IPCServerMessage, each as UTF-8 Thoth JSON with Config.extra: the answer to
        ///    each Call in turn (FuncSuccess with the result as JSON, null when the call failed, or FuncSuccessStream), and
        ///    Events after each message the core applies. Disconnect ends the session.
        /// 3. Functions (args as JSON): Get key gives the value; Set [key, value]; Clear; Login {Username, Password} gives the
        ///    token, or null; List path gives an id; Page [id, page size or null for 100] gives the next entries
        ///    [[path, {Size}], ...], [] at the end; Open path gives a stream; Share [local folder, permissions (1 read, 2 write)]
        ///    shares a folder with the user's other devices. Paths are the virtual file system's, as List gives them.
        /// 4. A stream has two queues of StreamQueueCapacity: queueName(StreamServerQueue, streamId) to read,
        ///    queueName(StreamClientQueue, streamId) to write. A request is a StreamOp byte and its argument (BitConverter);
        ///    the answer is [0], or [1] when it failed. Read [int32 count] answers [0], [int32 n], [n bytes]; Write [bytes];
        ///    Flush; SetLength [int64]; Seek [int64 position]; Close (no answer) ends the stream.
        /// </summary>
        public static class IPCTypes
        {
            public const string ListenQueue = "tmsl", ServerQueue = "tmsc-", ClientQueue = "tmcc-", StreamServerQueue = "tmss-", StreamClientQueue = "tmcs-";
            public const long QueueCapacity = 1048576L;
            public static long StreamQueueCapacity => 6400L * Config.chunkSize;

            public static string queueName(string prefix, Guid id) => prefix + id.ToString().Split('-')[0];

            public static class Functions { public const string Get = "Get", Set = "Set", Clear = "Clear", Login = "Login", List = "List", Page = "Page", Open = "Open", Share = "Share"; }

            public static class StreamOp { public const byte Read = 0, Write = 1, Flush = 2, SetLength = 3, Seek = 4, Close = 5; }

            /// <summary>The part of the core's model a UI client is sent.</summary>
            [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
            public sealed class IPCModel
            {
                public IPCModel(string name, bool loggedIn, BridgeConnectionState bridgeState, FSharpList<string> peers, FSharpMap<Guid, string> mappedPaths,
                    FSharpOption<bool> apiVersionCompatible)
                {
                    Name = name; LoggedIn = loggedIn; BridgeState = bridgeState; Peers = peers; MappedPaths = mappedPaths; ApiVersionCompatible = apiVersionCompatible;
                }
                [CompilationMapping(SourceConstructFlags.Field, 0)] public string Name { get; }
                [CompilationMapping(SourceConstructFlags.Field, 1)] public bool LoggedIn { get; }
                [CompilationMapping(SourceConstructFlags.Field, 2)] public BridgeConnectionState BridgeState { get; }
                /// <summary>The ids of the devices connected to.</summary>
                [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpList<string> Peers { get; }
                [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpMap<Guid, string> MappedPaths { get; }
                [CompilationMapping(SourceConstructFlags.Field, 5)] public FSharpOption<bool> ApiVersionCompatible { get; }
            }

            public static IPCModel coreModelToIPC(CoreModel model) =>
                new(model.Name, model.LoginToken != null, model.bridgeState, SeqModule.ToList(model.peers.Keys), model.MappedPaths, model.ApiVersionCompatible);

            [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
            public class IPCServerMessage : Union
            {
                public static class Tags { public const int Events = 0, FuncSuccess = 1, FuncSuccessStream = 2; }
                private IPCServerMessage(int tag) : base(tag) { }

                [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static IPCServerMessage NewEvents(IPCModel item1, CoreMsg item2) => new Events(item1, item2);
                [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static IPCServerMessage NewFuncSuccess(Guid callBackId, string json) => new FuncSuccess(callBackId, json);
                [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static IPCServerMessage NewFuncSuccessStream(Guid callBackId, Guid streamId) => new FuncSuccessStream(callBackId, streamId);

                /// <summary>The model after msg; msg crosses as its case name only (see Config.extra).</summary>
                public sealed class Events : IPCServerMessage
                {
                    internal Events(IPCModel item1, CoreMsg item2) : base(Tags.Events) { Item1 = item1; Item2 = item2; }
                    [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public IPCModel Item1 { get; }
                    [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public CoreMsg Item2 { get; }
                }
                public sealed class FuncSuccess : IPCServerMessage
                {
                    internal FuncSuccess(Guid callBackId, string json) : base(Tags.FuncSuccess) { this.callBackId = callBackId; this.json = json; }
                    [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public Guid callBackId { get; }
                    [CompilationMapping(SourceConstructFlags.Field, 1, 1)] public string json { get; }
                }
                public sealed class FuncSuccessStream : IPCServerMessage
                {
                    internal FuncSuccessStream(Guid callBackId, Guid streamId) : base(Tags.FuncSuccessStream) { this.callBackId = callBackId; this.streamId = streamId; }
                    [CompilationMapping(SourceConstructFlags.Field, 2, 0)] public Guid callBackId { get; }
                    [CompilationMapping(SourceConstructFlags.Field, 2, 1)] public Guid streamId { get; }
                }
            }

            [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
            public class IPCClientMessage : Union
            {
                public static class Tags { public const int Call = 0, Disconnect = 1; }
                private IPCClientMessage(int tag) : base(tag) { }

                [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static IPCClientMessage NewCall(Guid callBackId, string funcName, string args) => new Call(callBackId, funcName, args);
                [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static IPCClientMessage Disconnect { get; } = new(Tags.Disconnect);

                public sealed class Call : IPCClientMessage
                {
                    internal Call(Guid callBackId, string funcName, string args) : base(Tags.Call) { this.callBackId = callBackId; this.funcName = funcName; this.args = args; }
                    [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public Guid callBackId { get; }
                    [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public string funcName { get; }
                    [CompilationMapping(SourceConstructFlags.Field, 0, 2)] public string args { get; }
                }
            }
        }
    }
}
