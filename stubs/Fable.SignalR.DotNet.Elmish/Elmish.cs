// A stand-in for Fable.SignalR.DotNet.Elmish (not served here), written from the core's calls: an Elmish
// command that opens a SignalR connection (Microsoft.AspNetCore.SignalR.Client) and a command that sends on it.
// Every message crosses as one Thoth Auto JSON string (extra coders int64 and uint64): the client calls the
// hub method "Send" with it, and the server calls the client method "Receive" with it.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;
using Connection = Microsoft.AspNetCore.SignalR.Client.HubConnection;

namespace Fable.SignalR.Elmish
{
    public static class Elmish
    {
        internal static readonly FSharpOption<ExtraCoders> extra = Extra.withUInt64(Extra.withInt64(Extra.empty));

        /// <summary>A started connection; TClientApi is what it sends, TServerApi what it receives.</summary>
        public sealed class Hub<TClientApi, TServerApi> : IDisposable
        {
            readonly Connection connection;
            readonly FSharpFunc<TClientApi, Newtonsoft.Json.Linq.JToken> encode = Encode.Auto.generateEncoder<TClientApi>(null, extra, null);
            readonly object gate = new();
            Task sending = Task.CompletedTask;

            internal Hub(Connection connection) { this.connection = connection; }

            /// <summary>Sends in call order; a failed send is dropped.</summary>
            internal void Send(TClientApi msg)
            {
                var json = Encode.toString(0, encode.Invoke(msg));
                lock (gate) sending = sending.ContinueWith(_ => connection.SendAsync("Send", json)).Unwrap();
            }

            public void Dispose() => connection.DisposeAsync().AsTask().Wait();
        }

        /// <summary>What the configure function of connect sets; the stream type parameters are unused.</summary>
        public sealed class HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg>
        {
            internal string url;
            internal bool reconnect;
            internal FSharpFunc<TServerApi, TMsg> onMessage;
            internal FSharpFunc<FSharpOption<Exception>, FSharpAsync<TMsg>> onClosed;
            internal FSharpFunc<FSharpOption<string>, FSharpAsync<TMsg>> onReconnected;

            public HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg> WithUrl(string url) { this.url = url; return this; }
            public HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg> WithAutomaticReconnect() { reconnect = true; return this; }
            /// <summary>Maps each received message to the message dispatched.</summary>
            public HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg> OnMessage(FSharpFunc<TServerApi, TMsg> handler) { onMessage = handler; return this; }
            /// <summary>The connection is gone for good (after reconnecting gave up, on Dispose, or when the first start fails); Some holds the cause.</summary>
            public HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg> OnClosed(FSharpFunc<FSharpOption<Exception>, FSharpAsync<TMsg>> handler) { onClosed = handler; return this; }
            /// <summary>An automatic reconnect succeeded, with the new connection id; the server knows nothing of the old one.</summary>
            public HubConnectionBuilder<TClientApi, TClientStreamFromApi, TClientStreamToApi, TServerApi, TServerStreamApi, TMsg> OnReconnected(FSharpFunc<FSharpOption<string>, FSharpAsync<TMsg>> handler) { onReconnected = handler; return this; }

            internal Connection Build(FSharpFunc<TMsg, Unit> dispatch)
            {
                var builder = new Microsoft.AspNetCore.SignalR.Client.HubConnectionBuilder().WithUrl(url);
                var connection = (reconnect ? builder.WithAutomaticReconnect() : builder).Build();
                var decoder = Decode.Auto.generateDecoder<TServerApi>(null, extra);
                connection.On<string>("Receive", json =>
                {
                    var msg = Decode.fromString(decoder, json);
                    if (msg.IsOk && onMessage != null) dispatch.Invoke(onMessage.Invoke(msg.ResultValue));
                });
                if (onClosed != null) connection.Closed += e => Dispatch(dispatch, onClosed.Invoke(e == null ? null : FSharpOption<Exception>.Some(e)));
                if (onReconnected != null) connection.Reconnected += id => Dispatch(dispatch, onReconnected.Invoke(id == null ? null : FSharpOption<string>.Some(id)));
                return connection;
            }

            internal static async Task Dispatch(FSharpFunc<TMsg, Unit> dispatch, FSharpAsync<TMsg> msg) =>
                dispatch.Invoke(await FSharpAsync.StartAsTask(msg, null, null));
        }
    }
}

namespace Fable.SignalR.Elmish.Cmd
{
    public static class SignalRModule
    {
        /// <summary>Builds the connection from config, starts it, then dispatches registerHub(hub); every message received is
        /// dispatched through OnMessage. If the start fails, OnClosed gets Some error and no hub is registered.</summary>
        public static FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>> connect<TClientApi, TServerApi, TMsg>(
            FSharpFunc<Elmish.Hub<TClientApi, TServerApi>, TMsg> registerHub,
            FSharpFunc<Elmish.HubConnectionBuilder<TClientApi, Unit, Unit, TServerApi, Unit, TMsg>, Elmish.HubConnectionBuilder<TClientApi, Unit, Unit, TServerApi, Unit, TMsg>> config) =>
            FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Cons(FuncConvert.FromAction<FSharpFunc<TMsg, Unit>>(dispatch =>
            {
                var builder = config.Invoke(new Elmish.HubConnectionBuilder<TClientApi, Unit, Unit, TServerApi, Unit, TMsg>());
                var connection = builder.Build(dispatch);
                connection.StartAsync().ContinueWith(started =>
                {
                    if (started.IsCompletedSuccessfully) dispatch.Invoke(registerHub.Invoke(new Elmish.Hub<TClientApi, TServerApi>(connection)));
                    else if (builder.onClosed != null)
                        _ = Elmish.HubConnectionBuilder<TClientApi, Unit, Unit, TServerApi, Unit, TMsg>.Dispatch(dispatch, builder.onClosed.Invoke(started.Exception.InnerException));
                });
            }), FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Empty);
    }

    public static class SignalR
    {
        /// <summary>None: a command that does nothing; Some hub: a command that sends msg on it.</summary>
        public static FSharpFunc<TClientApi, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>> send<TClientApi, TServerApi, TMsg>(FSharpOption<Elmish.Hub<TClientApi, TServerApi>> hub) =>
            FuncConvert.FromFunc<TClientApi, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>(msg => hub == null
                ? FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Empty
                : FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Cons(FuncConvert.FromAction<FSharpFunc<TMsg, Unit>>(_ => hub.Value.Send(msg)), FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Empty));
    }
}
