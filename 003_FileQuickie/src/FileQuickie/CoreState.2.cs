/*
 * Turns messages arriving from the signalling bridge into Elmish updates for the core model, each
 * returning the model plus a list of commands. Most branches leave the model untouched and only
 * queue work: relaying a message to the server through model.bridgeSend, or running an async
 * computation whose resulting CoreMsg is dispatched back into the update loop. The private helpers
 * build those async commands lazily, so nothing runs until Elmish starts it. Cases not handled
 * here fall through to otherBridgeMessageUpdate.
 */
using static FileQuickie.CoreTypes;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Shared.BridgeMessages;
using Shared.Client;
using Shared.RTC;
using System;
using System.Threading;
using static FileQuickie.CoreTypes.CoreMsg;
using static Fable.SignalR.Elmish.Cmd.SignalR;

namespace FileQuickie
{
    public static partial class CoreState
    {
        /// <summary>
        /// Start function handed to Cmd.OfAsyncWith; runs the computation on the thread pool with
        /// no cancellation token, so a queued command cannot be cancelled once started.
        /// </summary>
        private static readonly FSharpFunc<FSharpAsync<Unit>, Unit> startAsync =
            FuncConvert.FromAction<FSharpAsync<Unit>>(computation => FSharpAsync.Start(computation, FSharpOption<CancellationToken>.None));

        /// <summary>
        /// Wraps body in Delay so the body is evaluated only when the async is started, not when
        /// the command list is being built inside update.
        /// </summary>
        private static FSharpAsync<CoreMsg> asyncOf(Func<FSharpAsync<CoreMsg>> body) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_ => body()));

        /// <summary>
        /// message is invoked after the sleep, so it sees values as they are at that moment; for
        /// example afterDelay(500, ...) dispatches its message no sooner than half a second after
        /// the command starts.
        /// </summary>
        private static FSharpAsync<CoreMsg> afterDelay(int milliseconds, Func<CoreMsg> message) =>
            asyncOf(() => ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Sleep(milliseconds),
                FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_ => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(message()))));

        /// <summary>
        /// Produces a one-element command that runs task and dispatches its CoreMsg result; task is
        /// wrapped again by asyncOf, so it is not started while update is still running.
        /// </summary>
        private static FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>> ofAsync(FSharpAsync<CoreMsg> task) =>
            Cmd.OfAsyncWith.result<CoreMsg>(startAsync, asyncOf(() => task));

        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> bridgeMessageUpdate(ClientBridgeMsg msg, CoreModel model)
        {
            // Each branch tests one union case with its Is property, casts, and returns; order
            // does not matter since a message matches only one case.
            if (msg.IsReceivedDescription)
            {
                var received = (ClientBridgeMsg.ReceivedDescription)msg;
                var peerId = received.Item1;
                var description = received.Item2;

                // TryFind gives an F# option, where None is null, which is why the check below
                // compares against null.
                var maybePeer = model.peers.TryFind(peerId.Id);

                // The description may arrive before the peer has been added to the model; rather
                // than drop it, the same ReceivedDescription message is re-dispatched every 500 ms
                // until the peer exists, which repeats indefinitely if it never does.
                if(maybePeer == null)
                {
                    Console.WriteLine("Peer not found");

                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>
                        (model, ofAsync(afterDelay(500, () => ReceivedDescription(peerId, description))));
                }

                var peer = maybePeer.Value;

                // An offer is answered asynchronously and the resulting message dispatched; an
                // answer needs the dispatch function itself, so it is wrapped as a raw command;
                // any other SDP type produces no command.
                var ret = description.Type.Tag switch
                {
                    RTCSdpType.Tags.Offer => ofAsync(asyncOf(() => answerOffer(description, peer))),
                    RTCSdpType.Tags.Answer => FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Cons(
                        FuncConvert.FromAction<FSharpFunc<CoreMsg, Unit>>(dispatch => acceptAnswer(description, peer, dispatch)),
                        FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty),
                    _ => FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty
                };

                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model, ret);
            }
            else if (msg.IsNewPeer)
            {
                var newPeer = (ClientBridgeMsg.NewPeer)msg;
                var group = newPeer.Item1;
                var peer = newPeer.Item2;

                Console.WriteLine("Peer Connected: {0}", peer);

                // AddPeer here is an async overload that runs before InitiatePeerConnection within
                // one async, keeping that order; it works on the model captured when this message
                // was handled.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                    ofAsync(asyncOf(() => ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(AddPeer(model, group, peer),
                        FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_ => InitiatePeerConnection(peer))))));
            }
            else if (msg.IsSendKeyPair)
            {
                Console.WriteLine("Sending key pair");

                // Sent after a 100 ms delay, while keyPairFollowUp is started with no delay;
                // Cmd.batch runs both, so the delay is the only thing separating them.
                var sendKeyPair = ofAsync(afterDelay(100, () => SendKeyPair(model)));

                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                    Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>, CoreMsg>(FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.Cons(
                        ofAsync(asyncOf(keyPairFollowUp)),
                        FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.Cons(sendKeyPair,
                            FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.Empty))));
            }
            else if (msg.IsBeginConnectToDevice)
            {
                var device = ((ClientBridgeMsg.BeginConnectToDevice)msg).Item;

                // The login token's string is passed as an option, so an absent LoginToken is sent
                // as None rather than failing.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                    send<ServerBridgeMsg, ClientBridgeMsg, CoreMsg>(model.bridgeSend).Invoke(
                        ServerBridgeMsg.NewConnectToDevice(OptionModule.Map(FuncConvert.FromFunc<TokenResult, string>(tokenResult => tokenResult.Token), model.LoginToken), device)));
            }
            else if (msg.IsSendSignedMessage)
            {
                var signedMessage = ((ClientBridgeMsg.SendSignedMessage)msg).Item;

                Console.WriteLine("Sending signed message");

                // A signed message from the client is relayed to the server as a PeerConnected
                // message without being altered.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                    send<ServerBridgeMsg, ClientBridgeMsg, CoreMsg>(model.bridgeSend).Invoke(ServerBridgeMsg.NewPeerConnected(signedMessage)));
            }
            else if (msg.IsInitialPeers)
            {
                var groups = ((ClientBridgeMsg.InitialPeers)msg).Item;

                Console.WriteLine("Peers: {0}", groups);

                // Threads the model and accumulated command list through every (group ids, peer)
                // pair: each peer is added, then a connection to it is initiated, with each step
                // receiving the previous commands. For two peers A and B, the result carries A's
                // commands followed by B's as those helpers append them; an empty list returns the
                // original model and no commands.
                var (model2, cmd2) = ListModule.Fold(
                    FuncConvert.FromFunc<Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>, Tuple<FSharpSet<Guid>, PeerId>, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>((state, groupPeer) =>
                    {
                        var (model1, cmd1) = AddPeer(state.Item1, groupPeer.Item1, groupPeer.Item2, state.Item2);
                        var (model3, cmd3) = InitiatePeerConnection(model1, groupPeer.Item2, cmd1);

                        return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model3, cmd3);
                    }),
                    new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty),
                    groups);

                // Only bridgeState changes, to InGroup; every other field is copied from the
                // folded model, so a new CoreModel field must be added here too.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>
                    (new CoreModel(model2.Keys,
                                    model2.peers,
                                    model2.callbacks,
                                    BridgeConnectionState.InGroup,
                                    model2.bridgeSend,
                                    model2.Dependencies,
                                    model2.Name,
                                    model2.connectingPeers,
                                    model2.LoginToken,
                                    model2.MappedPaths,
                                    model2.MappedPathIds,
                                    model2.Devices,
                                    model2.VFS,
                                    model2.LoginInProgress,
                                    model2.ApiVersionCompatible),
                    cmd2);
            }
            else if (msg.IsPeerDisconnected)
            {
                var peer = ((ClientBridgeMsg.PeerDisconnected)msg).Item;

                // Change passes the current entry (None if absent) to markPeerDisconnected, and
                // its result replaces or removes the entry under peer.Id.
                var m = model.peers.Change(peer.Id,
                    FuncConvert.FromFunc<FSharpOption<Peer>, FSharpOption<Peer>>(existing => markPeerDisconnected(peer, existing)));

                // Only the peers map is replaced; no command is issued.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(
                    new CoreModel(model.Keys,
                                    m,
                                    model.callbacks,
                                    model.bridgeState,
                                    model.bridgeSend,
                                    model.Dependencies,
                                    model.Name,
                                    model.connectingPeers,
                                    model.LoginToken,
                                    model.MappedPaths,
                                    model.MappedPathIds,
                                    model.Devices,
                                    model.VFS,
                                    model.LoginInProgress,
                                    model.ApiVersionCompatible),
                    FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
            }
            else if (msg.IsSendCandidate)
            {
                var sendCandidate = (ClientBridgeMsg.SendCandidate)msg;
                var peer = sendCandidate.Item1;
                var candidate = sendCandidate.Item2;

                // Each ICE candidate is relayed to the server for the named peer as soon as it is
                // produced.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                     send<ServerBridgeMsg, ClientBridgeMsg, CoreMsg>(model.bridgeSend).Invoke(ServerBridgeMsg.NewPassCandidate(peer, candidate)));
            }
            else if (msg.IsSendDescription)
            {
                var sendDescription = (ClientBridgeMsg.SendDescription)msg;
                var peer = sendDescription.Item1;
                var description = sendDescription.Item2;

                // Local SDP descriptions are relayed to the server the same way, unchanged.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                    send<ServerBridgeMsg, ClientBridgeMsg, CoreMsg>(model.bridgeSend).Invoke(ServerBridgeMsg.NewPassDescription(peer, description)));
            }
            else if (msg.IsBridgeConnected)
            {
                var state = ((ClientBridgeMsg.BridgeConnected)msg).Item;

                Console.WriteLine("{0} {1}", state, model.bridgeState);

                // A repeated report of the same state is ignored, so reconnection logic in
                // bridgeConnectWithState runs only on a real state change.
                if (!(state.Equals(model.bridgeState)))
                {
                    return bridgeConnectWithState(model, state, null);
                }
                else
                {
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                        FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
                }
                
            }
            else if(msg.IsLocalGroupsResponse)
            {
                var response = (ClientBridgeMsg.LocalGroupsResponse)msg;
                var publicKey = response.publicKey;
                var encryptedGroupId = response.encryptedGroupId;

                var maybePublicKey = Security.FromURIBase64(publicKey);
                var maybeEncryptedGroupId = Security.FromURIBase64(encryptedGroupId);

                // The decoded bytes serve only as a check that both strings are valid URI base64;
                // GroupMatchResult receives the original encryptedGroupId string. If either fails
                // to decode, the message is dropped with no command.
                if(maybePublicKey != null && maybeEncryptedGroupId != null)
                {
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model,
                        FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Cons(GroupMatchResult(model, encryptedGroupId), FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty));
                }
                else
                {
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
                }
            }
            else if (msg.IsEncryptLocalGroup)
            {
                var publicKey = ((ClientBridgeMsg.EncryptLocalGroup)msg).publicKey;

                var maybePublicKey = Security.FromURIBase64(publicKey);
                
                // With a decodable key, EncryptLocalGroup is dispatched after 20 ms; the key
                // itself is not passed on.
                if(maybePublicKey != null)
                {
                    var cmd = ofAsync(afterDelay(20, () => EncryptLocalGroup()));
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model, cmd);
                }
                else
                {
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
                }
            }

            // Reached only for cases without a branch above; null is passed as the third argument.
            return otherBridgeMessageUpdate(msg, model, null);
        }
    }
}
