using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Shared.BridgeMessages;
using Shared.Client;
using Thoth.Json.Net;

namespace Server
{
    /// <summary>The bridge; its protocol is in Server.cs.</summary>
    public sealed class BridgeHub(Store store) : Hub
    {
        static readonly FSharpFunc<string, FSharpFunc<JToken, FSharpResult<ServerBridgeMsg, Tuple<string, ErrorReason>>>> decoder =
            Decode.Auto.generateDecoder<ServerBridgeMsg>(null, ServerApp.extra);
        static readonly FSharpFunc<ClientBridgeMsg, JToken> encode = Encode.Auto.generateEncoder<ClientBridgeMsg>(null, ServerApp.extra, null);

        static string Json(ClientBridgeMsg msg) => Encode.toString(0, encode.Invoke(msg));
        static PeerId Peer(Guid device) => new(device.ToString());
        static FSharpSet<Guid> GroupsOf(Guid user) => SetModule.Singleton(user);

        public async Task Send(string json)
        {
            var decoded = Decode.fromString(decoder, json);
            if (decoded.IsError) return;
            (Guid user, Guid device)? me = store.joined.TryGetValue(Context.ConnectionId, out var j) ? j : null;
            switch (decoded.ResultValue)
            {
                case ServerBridgeMsg.ConnectToDevice c when c.Item1 != null && store.Session(c.Item1.Value) is { } s && s.device == c.Item2:
                    await Clients.Caller.SendAsync("Receive", Json(ClientBridgeMsg.NewSendSignedMessage(store.Sign(s.user, s.device))));
                    break;
                case ServerBridgeMsg.PeerConnected p when store.Verify(p.Item) is { } who:
                    var others = store.joined.Where(o => o.Key != Context.ConnectionId && o.Value.user == who.user && o.Value.device != who.device).ToList();
                    store.joined[Context.ConnectionId] = who;
                    await Groups.AddToGroupAsync(Context.ConnectionId, who.user.ToString());
                    await Clients.Caller.SendAsync("Receive", Json(ClientBridgeMsg.NewInitialPeers(ListModule.OfSeq(
                        others.Select(o => o.Value.device).Distinct().Select(d => Tuple.Create(GroupsOf(who.user), Peer(d)))))));
                    await Clients.Clients(others.Select(o => o.Key)).SendAsync("Receive", Json(ClientBridgeMsg.NewNewPeer(GroupsOf(who.user), Peer(who.device))));
                    break;
                case ServerBridgeMsg.PassDescription d when me is { } from:
                    await Relay(from.user, d.Item1, ClientBridgeMsg.NewReceivedDescription(Peer(from.device), d.Item2));
                    break;
                case ServerBridgeMsg.PassCandidate c when me is { } from:
                    await Relay(from.user, c.Item1, ClientBridgeMsg.NewReceivedCandidate(Peer(from.device), c.Item2));
                    break;
            }
        }

        Task Relay(Guid user, PeerId to, ClientBridgeMsg msg) =>
            Clients.Clients(store.joined.Where(o => o.Value.user == user && o.Value.device.ToString() == to.Id).Select(o => o.Key)).SendAsync("Receive", Json(msg));

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            if (store.joined.TryRemove(Context.ConnectionId, out var me))
                await Clients.Group(me.user.ToString()).SendAsync("Receive", Json(ClientBridgeMsg.NewPeerDisconnected(Peer(me.device))));
        }
    }
}
