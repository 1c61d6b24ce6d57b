// An example client of the service's IPC (CoreTypes.IPCTypes has the protocol), as a UI would use it: it sets and
// gets a setting, logs in, shares a folder if asked to, lists a folder of the virtual file system page by page and reads the first file in it.
// Usage: IpcClient <username> <password> <folder> [<local folder to share> <permissions: 1 read, 3 read and write>],
// e.g. the root "/", a folder shared here "/{share id}" or another device's "/8ddcca43-3362-48cb-b076-bdd604e05722/{device id}".
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cloudtoid.Interprocess;
using FileQuickie;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Shared;
using Thoth.Json.Net;
using static FileQuickie.CoreTypes.IPCTypes;

namespace IpcClient
{
    /// <summary>One connection to the service. Calls are answered in turn; Events that come meanwhile wait for NextEvent.</summary>
    public sealed class Client : IDisposable
    {
        static readonly FSharpOption<ExtraCoders> extra = FSharpOption<ExtraCoders>.Some(Config.extra);
        readonly QueueFactory factory = new();
        readonly IPublisher requests;
        readonly ISubscriber replies;
        readonly Queue<JArray> events = new();
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public Client()
        {
            var id = Guid.NewGuid();
            replies = factory.CreateSubscriber(new QueueOptions(queueName(ServerQueue, id), QueueCapacity));
            requests = factory.CreatePublisher(new QueueOptions(queueName(ClientQueue, id), QueueCapacity));
            using var listener = factory.CreatePublisher(new QueueOptions(ListenQueue, QueueCapacity));
            listener.TryEnqueue(id.ToByteArray());
        }

        public static string Json<T>(T value) => Encode.Auto.toString(0, value, null, extra, null);

        string Next()
        {
            using var timeout = new CancellationTokenSource(Timeout);
            return Encoding.UTF8.GetString(replies.Dequeue(timeout.Token).Span);
        }

        /// <summary>Calls funcName with args (JSON) and gives its answer: FuncSuccess or FuncSuccessStream.</summary>
        public IPCServerMessage Send(string funcName, string args)
        {
            var id = Guid.NewGuid();
            requests.TryEnqueue(Encoding.UTF8.GetBytes(Json(IPCClientMessage.NewCall(id, funcName, args))));
            while (true)
            {
                var json = JArray.Parse(Next());
                // An event cannot be read as an IPCServerMessage (its CoreMsg is a case name only).
                if (json[0].Value<string>() == "Events")
                {
                    events.Enqueue(json);
                    continue;
                }
                var answer = Decode.Auto.unsafeFromString<IPCServerMessage>(json.ToString(), null, extra);
                if (((answer as IPCServerMessage.FuncSuccess)?.callBackId ?? (answer as IPCServerMessage.FuncSuccessStream)?.callBackId) == id)
                    return answer;
            }
        }

        public T Call<T>(string funcName, string args = "null") => Decode.Auto.unsafeFromString<T>(((IPCServerMessage.FuncSuccess)Send(funcName, args)).json, null, extra);

        public Stream Open(string path) => new(factory, ((IPCServerMessage.FuncSuccessStream)Send(Functions.Open, Json(path))).streamId);

        /// <summary>The next event: the model after it, and the name of the core's message.</summary>
        public (IPCModel model, string msg) NextEvent()
        {
            var json = events.Count > 0 ? events.Dequeue() : JArray.Parse(Next());
            return (Decode.Auto.unsafeFromString<IPCModel>(json[1].ToString(), null, extra), json[2].Value<string>());
        }

        public void Dispose()
        {
            requests.TryEnqueue(Encoding.UTF8.GetBytes(Json(IPCClientMessage.Disconnect)));
            requests.Dispose();
            replies.Dispose();
        }
    }

    /// <summary>A file opened through the service; each request waits for its answer, 0 done or 1 failed.</summary>
    public sealed class Stream : IDisposable
    {
        readonly IPublisher requests;
        readonly ISubscriber replies;

        internal Stream(QueueFactory factory, Guid id)
        {
            replies = factory.CreateSubscriber(new QueueOptions(queueName(StreamServerQueue, id), StreamQueueCapacity));
            requests = factory.CreatePublisher(new QueueOptions(queueName(StreamClientQueue, id), StreamQueueCapacity));
        }

        ReadOnlyMemory<byte> Next()
        {
            using var timeout = new CancellationTokenSource(Client.Timeout);
            return replies.Dequeue(timeout.Token);
        }

        public byte Send(byte op, params byte[] arg)
        {
            requests.TryEnqueue([op, .. arg]);
            return Next().Span[0];
        }

        /// <summary>Up to count bytes from the position, or null when the read failed.</summary>
        public byte[] Read(int count) => Send(StreamOp.Read, BitConverter.GetBytes(count)) == 0 && BitConverter.ToInt32(Next().Span) >= 0 ? Next().ToArray() : null;
        public byte Write(byte[] bytes) => Send(StreamOp.Write, bytes);
        public byte Flush() => Send(StreamOp.Flush);
        public byte SetLength(long length) => Send(StreamOp.SetLength, BitConverter.GetBytes(length));
        public byte Seek(long position) => Send(StreamOp.Seek, BitConverter.GetBytes(position));

        public void Dispose()
        {
            requests.TryEnqueue([StreamOp.Close]);
            requests.Dispose();
            replies.Dispose();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using var client = new Client();
            client.Call<Unit>(Functions.Set, Client.Json(Tuple.Create("ExampleSetting", "on")));
            Console.WriteLine($"ExampleSetting: {client.Call<FSharpOption<string>>(Functions.Get, Client.Json("ExampleSetting"))?.Value}");
            var token = client.Call<FSharpOption<string>>(Functions.Login, Client.Json(new LoginModel(args[0], args[1])));
            Console.WriteLine(token == null ? "Login failed" : $"Token: {token.Value}");
            if (args.Length > 4)
            {
                client.Call<Unit>(Functions.Share, Client.Json(Tuple.Create(args[3], long.Parse(args[4]))));
                Console.WriteLine($"Shared {args[3]}");
            }
            var listing = client.Call<Guid>(Functions.List, Client.Json(args[2]));
            string file = null;
            for (Tuple<string, EntryMetadata>[] page; (page = client.Call<Tuple<string, EntryMetadata>[]>(Functions.Page, Client.Json(Tuple.Create(listing, FSharpOption<int>.Some(10))))).Length > 0;)
                foreach (var (path, metadata) in page)
                {
                    Console.WriteLine($"{path} {metadata.Size}");
                    if (metadata.Size > 0) file ??= path;
                }
            if (file == null) return;
            using var stream = client.Open(file);
            for (byte[] chunk; (chunk = stream.Read(65536))?.Length > 0;)
                Console.Write(Encoding.UTF8.GetString(chunk));
        }
    }
}
