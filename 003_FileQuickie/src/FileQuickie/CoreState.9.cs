/*
 * Holds the core's update function and the work around it. The model changes only in updateWith;
 * work that runs off that path (peer callbacks, server calls, transfers) comes back as CoreMsg
 * values, usually AsyncUpdate, so each change applies to the model current at that time. update
 * writes each new model to Startup.CoreState.state and raises tickEvent, and the static helpers
 * read that shared state and dispatch through the module's client. Peers meet over the SignalR
 * bridge: AddPeer makes the WebRTC connection, descriptions and ICE candidates travel through the
 * bridge, and openMain turns the main data channel into peer calls answered in peerMsgUpdate. The
 * sign-in classes and the module's values at the end connect login, error reporting and
 * unhandled-exception hooks to the same state.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Shared.BridgeMessages;
using Shared.Client;
using Shared.RTC;
using Thoth.Json.Net;
using WebRTC;
using static FileQuickie.CoreTypes;
using Cmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<FileQuickie.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using HubBuilder = Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<Shared.BridgeMessages.ServerBridgeMsg, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Shared.BridgeMessages.ClientBridgeMsg, Microsoft.FSharp.Core.Unit, FileQuickie.CoreTypes.CoreMsg>;

namespace FileQuickie
{
    public static partial class CoreState
    {
        /// <summary>
        /// One shared F# async builder; bind, ret and the TryWith, Delay and Zero calls below all
        /// build on it.
        /// </summary>
        static readonly FSharpAsyncBuilder async = ExtraTopLevelOperators.DefaultAsyncBuilder;

        /// <summary>
        /// Adapts a C# lambda to an F# function so async chains can be written as nested bind
        /// calls; f runs only once the bound work yields its value.
        /// </summary>
        internal static FSharpAsync<T> bind<T, U>(FSharpAsync<U> a, Func<U, FSharpAsync<T>> f) => async.Bind(a, FuncConvert.FromFunc(f));

        static FSharpAsync<T> ret<T>(T value) => async.Return(value);

        /// <summary>
        /// A null cmd becomes the empty list, so callers can leave out the command when a step has
        /// none.
        /// </summary>
        static Tuple<CoreModel, Cmd> upd(CoreModel model, Cmd cmd = null) => Tuple.Create(model, cmd ?? Cmd.Empty);

        /// <summary>
        /// One command that dispatches msg when run; an update step uses it to ask for another
        /// message without changing the model itself.
        /// </summary>
        static Cmd ofMsg(CoreMsg msg) => ListModule.Singleton(FuncConvert.FromAction<FSharpFunc<CoreMsg, Unit>>(dispatch => dispatch.Invoke(msg)));

        /// <summary>
        /// Copies the model and replaces only the arguments given; null means keep. An F# None is
        /// null in .NET, so an option field can be set to Some here but never back to None. Passing
        /// mappedPaths also rebuilds MappedPathIds as its inverse: {A: "/x", B: "/y"} gives {"/x":
        /// A, "/y": B}. Keys, Dependencies, Devices and VFS are always carried over.
        /// </summary>
        static CoreModel with(CoreModel m, FSharpMap<string, Peer> peers = null, FSharpMap<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbacks = null,
            BridgeConnectionState bridgeState = null, FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>> bridgeSend = null, string name = null,
            FSharpSet<string> connectingPeers = null, FSharpOption<TokenResult> loginToken = null, FSharpMap<Guid, string> mappedPaths = null, bool? loginInProgress = null,
            FSharpOption<bool> apiVersionCompatible = null) =>
            new CoreModel(m.Keys, peers ?? m.peers, callbacks ?? m.callbacks, bridgeState ?? m.bridgeState, bridgeSend ?? m.bridgeSend, m.Dependencies, name ?? m.Name,
                connectingPeers ?? m.connectingPeers, loginToken ?? m.LoginToken, mappedPaths ?? m.MappedPaths,
                mappedPaths == null ? m.MappedPathIds : MapModule.OfSeq(mappedPaths.Select(kv => Tuple.Create(kv.Value, kv.Key))), m.Devices, m.VFS,
                loginInProgress ?? m.LoginInProgress, apiVersionCompatible ?? m.ApiVersionCompatible);

        /// <summary>Where the user's other devices are mounted in the VFS, one folder each.</summary>
        internal const string DevicesMount = "/8ddcca43-3362-48cb-b076-bdd604e05722";

        /// <summary>The sink of the events the server is told of (errors, transfer totals); it never throws.</summary>
        public static FSharpFunc<EventType, Unit> logEvent => Startup.CoreState.onEventTick;

        /// <summary>
        /// Goes through the module's client rather than a dispatch handed in, so WebRTC callbacks
        /// and async work running outside update can call it.
        /// </summary>
        static void dispatch(CoreMsg msg) => Startup.CoreState.client.Dispatch(msg);

        /// <summary>
        /// Reports the exception's message and stack trace as an Error event; the Unit return lets
        /// it fit where F# functions are expected.
        /// </summary>
        static Unit logError(Exception e) => logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));

        /// <summary>Starts work whose failure is only told to the server.</summary>
        static void startLogged(FSharpAsync<Unit> work) =>
            startAsync.Invoke(async.TryWith(work, FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(e => { logError(e); return async.Zero(); })));

        /// <summary>
        /// Compact JSON (indent 0) with the shared extra coders, used for local storage and for ICE
        /// candidates sent over the bridge.
        /// </summary>
        static string json<T>(T value) => Encode.Auto.toString(0, value, null, FSharpOption<ExtraCoders>.Some(Config.extra), null);

        /// <summary>
        /// Writes the new model to the module's state and raises tickEvent before returning, so
        /// code that reads Startup.CoreState.state, such as InitiatePeerConnection or qf, already
        /// sees this step's model when the returned commands run.
        /// </summary>
        public static Tuple<CoreModel, Cmd> update(CoreMsg msg, CoreModel model)
        {
            var (next, cmd) = updateWith(msg, model);
            Startup.CoreState.state = next;
            Startup.CoreState.tickEvent.Trigger(Tuple.Create(model, next, msg));
            return Tuple.Create(next, cmd);
        }

        /// <summary>
        /// Each message case picks one handler; a case not listed leaves the model as it is and
        /// runs nothing.
        /// </summary>
        static Tuple<CoreModel, Cmd> updateWith(CoreMsg msg, CoreModel model)
        {
            switch (msg)
            {
                case CoreMsg.BridgeMsg m:
                    return bridgeMessageUpdate(m.item, model);
                case CoreMsg.RegisterHub m:
                    // Storing the hub and then resetting to InitialState makes
                    // bridgeConnectWithState ask for this device's group at once if a token is
                    // already held.
                    return bridgeConnectWithState(with(model, bridgeSend: FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>.Some(m.item)),
                        BridgeConnectionState.InitialState, null);
                case CoreMsg.PeerDataChannelMsg m:
                    // The transfer starts off the update path and the model is left unchanged; its
                    // failures go to TransferFailureHandler, not back into update.
                    startAsync.Invoke(async.Delay(new HandleTransferRequestBody(m.item1, m.item2, model, m.item3.Item)));
                    return upd(model);
                case CoreMsg.PeerMsg m:
                    return peerMsgUpdate(m.item1, m.item2, model);
                case CoreMsg.AddCallBack m:
                    // Registers the handlers that an answer with this id is decoded for; Map.Add
                    // replaces any callback already under the same id.
                    return upd(with(model, callbacks: model.callbacks.Add(m.item1, Tuple.Create(m.item2, m.item3, m.item4))));
                case CoreMsg.BuildApi m:
                    // A peer that is gone by the time its API is built is ignored.
                    var built = model.peers.TryFind(m.item1.Id);
                    if (built == null) return upd(model);
                    // The same peer with the API filled in; the map entry is replaced right away,
                    // while the mount waits for the peer's name.
                    var peer = new Peer(built.Value.DeviceId, built.Value.Groups, built.Value.Connection, built.Value.Main, m.item2);
                    // The mount happens once the remote Name call answers, off the update path: a
                    // device with id D named Laptop is served at DevicesMount/D and shown as /My
                    // Devices/Laptop. A failing Name call is only logged, and the peer stays in
                    // the map unmounted.
                    startLogged(bind(m.item2.Name.Invoke(null), name =>
                    {
                        model.VFS.Mount(DevicesMount + "/" + peer.DeviceId.Id, new PeerAPI.PeerFileSystem(peer));
                        model.VFS.AddMountNormalizedPath(DevicesMount + "/" + peer.DeviceId.Id, "/My Devices/" + name);
                        return async.Zero();
                    }));
                    return upd(with(model, peers: model.peers.Add(peer.DeviceId.Id, peer)));
                case CoreMsg.AsyncUpdate m:
                    // Runs the function on the model current at this step, not on one captured
                    // when the work began; this is how async results change the model.
                    return m.item.Invoke(model);
                case CoreMsg.Name m:
                    // The name is saved to local storage before the model changes.
                    FSharpFunc<string, string>.InvokeFast(model.Dependencies.LocalStorage.save, "Name", m.item);
                    return upd(with(model, name: m.item));
                case CoreMsg.LoginAttempt m:
                    // The in-progress flag is set at once; the login itself runs as a command and
                    // reports back through its own message.
                    return upd(with(model, loginInProgress: true),
                        ofAsync(async.Delay(new LoginComputation(model, m._onSuccess, m._onFail, m.item1))));
                case CoreMsg.RegisterAttempt m:
                    return upd(model, ofAsync(async.Delay(new rr(model, m._register, m._onSuccess, m._onFail))));
                case CoreMsg.ApiVersionIsCompatible m:
                    return upd(with(model, apiVersionCompatible: FSharpOption<bool>.Some(m.item)));
                case CoreMsg.AddMappedPath m:
                    return addMappedPath(m.item1, m.item2, m.item3, model);
                default:
                    return upd(model);
            }
        }

        /// <summary>Closes every peer connection and the hub.</summary>
        public static void dispose(CoreModel model)
        {
            // Peers whose main channel never opened have a null Main and are skipped.
            foreach (var peer in model.peers) peer.Value.Main?.Close();
            // bridgeSend is None (null) until RegisterHub has run.
            if (model.bridgeSend != null) model.bridgeSend.Value.Dispose();
        }

        /// <summary>
        /// Shares the folder on the server with the given members (one without an id is the user, the share's owner as the
        /// server names it; none given: those the server gives), then keeps it under the share's id, serves it in the VFS
        /// and notes the members in the token. Before sign-in the folder is only kept and served, under id.
        /// </summary>
        static Tuple<CoreModel, Cmd> addMappedPath(Guid id, string path, FSharpList<ShareMember> members, CoreModel model)
        {
            // Before sign-in no share is created: the path is only mapped under the id given.
            if (model.LoginToken == null) return upd(mapPath(model, id, path));
            var token = model.LoginToken.Value.Token;
            // CreateShare gets the token, the path and zeroed metadata; created.Item1 is the
            // share's id and created.Item2 the member list the server returns.
            return upd(model, ofAsync(async.TryWith(bind(API.CreateShare.Invoke(Tuple.Create(token, path, new EntryMetadata(0L))), created =>
            {
                // A member with an empty id is swapped for the first member the server returned,
                // keeping the permissions asked for: [(empty, Read), (B, Write)] becomes [(first
                // server member, Read), (B, Write)]. If the server returned no members, Head
                // throws and the whole step ends in the handler below.
                var given = ListModule.OfSeq(members.Select(m => m.Member.Id == Guid.Empty ? new ShareMember(created.Item2.Head.Member, m.Permissions) : m));
                // Members are stored one after another in list order, each call waiting for the
                // one before; because the chain starts from ret(true), an empty list stores
                // nothing, and the calls' results are not looked at.
                var stored = given.Aggregate(ret(true), (done, member) => bind(done, _ => API.AddOrUpdateShareMember.Invoke(Tuple.Create(token, created.Item1, member))));
                // The model is changed through AsyncUpdate, so the mapping applies to the model
                // current when the calls finish.
                return bind(stored, _ => ret(CoreMsg.NewAsyncUpdate(FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, Cmd>>(m =>
                {
                    var mapped = mapPath(m, created.Item1, path);
                    // rz gets the share id and the given members, or the server's list when none
                    // were given; with no token by then, loginToken stays as it is.
                    return upd(with(mapped, loginToken: OptionModule.Map(new rz(created.Item1, given.IsEmpty ? created.Item2 : given), mapped.LoginToken)));
                }))));
            }), FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e => { logError(e); return ret(nothing); }))));
        }

        /// <summary>A folder shared again is kept under its new id only.</summary>
        static CoreModel mapPath(CoreModel model, Guid id, string path)
        {
            // Every id already mapped to the same path is unmounted first, so one path never has
            // two ids.
            foreach (var old in model.MappedPaths.Where(kv => kv.Value == path)) model.VFS.Unmount("/" + old.Key);
            // Example: {A: "/x", B: "/y"} mapped again as C to "/x" unmounts /A and gives {B:
            // "/y", C: "/x"}; mapping an id already present only replaces its path.
            var mappedPaths = MapModule.OfSeq(model.MappedPaths.Where(kv => kv.Value != path).Select(kv => Tuple.Create(kv.Key, kv.Value))).Add(id, path);
            // The whole map is saved as JSON under MappedPaths before the folder is mounted.
            FSharpFunc<string, string>.InvokeFast(model.Dependencies.LocalStorage.save, "MappedPaths", json(mappedPaths));
            mountMappedPath(model, id, path);
            return with(model, mappedPaths: mappedPaths);
        }

        // ---- The bridge ----

        static HubBuilder configureHub(HubBuilder builder) =>
            builder.WithUrl(Config.server + "/bridge").WithAutomaticReconnect()
                .OnMessage(FuncConvert.FromFunc<ClientBridgeMsg, CoreMsg>(CoreMsg.NewBridgeMsg))
                .OnReconnected(FuncConvert.FromFunc<FSharpOption<string>, FSharpAsync<CoreMsg>>(_ =>
                    ret(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewBridgeConnected(BridgeConnectionState.InitialState)))));

        /// <summary>A device that (re)joins the bridge asks for its group again, once it is signed in.</summary>
        static Tuple<CoreModel, Cmd> bridgeConnectWithState(CoreModel model, BridgeConnectionState state, Unit _)
        {
            var next = with(model, bridgeState: state);
            // All three are needed: a fresh bridge state, a token whose DeviceId is sent to the
            // server, and a hub to send on; otherwise only the state is kept.
            return state.IsInitialState() && model.LoginToken != null && model.bridgeSend != null
                ? upd(next, ofMsg(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewBeginConnectToDevice(model.LoginToken.Value.DeviceId))))
                : upd(next);
        }

        /// <summary>
        /// Compares the union tag, so any case other than InitialState counts as joined.
        /// </summary>
        static bool IsInitialState(this BridgeConnectionState state) => state.Tag == BridgeConnectionState.Tags.InitialState;

        static Tuple<CoreModel, Cmd> otherBridgeMessageUpdate(ClientBridgeMsg msg, CoreModel model, Unit _)
        {
            // Only ICE candidates are handled here; any other bridge message leaves the model
            // unchanged.
            if (msg is not ClientBridgeMsg.ReceivedCandidate received) return upd(model);
            var peer = model.peers.TryFind(received.Item1.Id);
            // A candidate can arrive before AddPeer has added the peer: the same message is handed
            // to afterDelay(500) and comes back into update, again and again until the peer is
            // there.
            if (peer == null)
                return upd(model, ofAsync(afterDelay(500, () => CoreMsg.NewBridgeMsg(msg))));
            // unsafeFromString throws on JSON it cannot decode.
            var candidate = Decode.Auto.unsafeFromString<RTCIceCandidate>(received.Item2, null, FSharpOption<ExtraCoders>.Some(Config.extra));
            // A candidate without sdpMid passes null, and one without sdpMLineIndex passes 0; a
            // failure to add it is only logged.
            startLogged(peer.Value.Connection.AddIceCandidate(candidate.candidate, candidate.sdpMid?.Value, (int)(candidate.sdpMLineIndex?.Value ?? 0u), null));
            return upd(model);
        }

        /// <summary>A peer that leaves is dropped, and its folder with it.</summary>
        static FSharpOption<Peer> markPeerDisconnected(PeerId peerId, FSharpOption<Peer> existing)
        {
            // state is null before the first update, and then nothing is unmounted.
            Startup.CoreState.state?.VFS.Unmount(DevicesMount + "/" + peerId.Id);
            existing?.Value.Main?.Close();
            // Always None, which the caller gets back in place of the peer.
            return null;
        }

        static CoreMsg ReceivedDescription(PeerId peerId, RTCSessionDescription description) =>
            CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewReceivedDescription(peerId, description));

        // Local groups (devices on one network finding each other without the server) are not run here: the
        // server stand-in introduces the devices, so these steps leave the model as it is.
        static readonly CoreMsg nothing = CoreMsg.NewAsyncUpdate(FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, Cmd>>(m => upd(m)));
        static CoreMsg SendKeyPair(CoreModel model) => nothing;
        static FSharpAsync<CoreMsg> keyPairFollowUp() => ret(nothing);
        static CoreMsg EncryptLocalGroup() => nothing;
        /// <summary>
        /// A command that ignores dispatch and does nothing.
        /// </summary>
        static FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit> GroupMatchResult(CoreModel model, string encryptedGroupId) => FuncConvert.FromAction<FSharpFunc<CoreMsg, Unit>>(_ => { });
        static FSharpAsync<CoreMsg> listenForPeers(CoreTypes.Dependencies dependencies, byte[] privateKey) => ret(nothing);

        /// <summary>
        /// Hands the running core's dispatch to the module's client (ap), which the peer API and the peers' callbacks use,
        /// and serves the shared folders in the VFS.
        /// </summary>
        static void watchFiles(FSharpFunc<CoreMsg, Unit> dispatch)
        {
            // From here on, messages sent through ap reach this core; before this point they go to
            // whatever onTick held.
            Startup.CoreState.onTick = dispatch;
            // Needs Startup.CoreState.state to be set already; every saved mapping is served
            // again.
            foreach (var mapped in Startup.CoreState.state.MappedPaths) mountMappedPath(Startup.CoreState.state, mapped.Key, mapped.Value);
        }

        /// <summary>A shared folder is served at "/{id}" in the VFS, shown under its own name.</summary>
        static void mountMappedPath(CoreModel model, Guid id, string path)
        {
            // A file system the dependencies supply for the path is used; for None, a plain
            // FileSystem.FS over the path with a callback that does nothing.
            var fileSystem = model.Dependencies.FileSystemFor.Invoke(path);
            model.VFS.Mount("/" + id, fileSystem != null ? fileSystem.Value : FileSystem.FS(path, FuncConvert.FromAction<Unit>(_ => { })));
            // TrimEnd keeps a trailing slash from emptying the name: /home/u/Docs/ is shown as
            // /Docs.
            model.VFS.AddMountNormalizedPath("/" + id, "/" + System.IO.Path.GetFileName(path.TrimEnd('/')));
        }

        /// <summary>Asks the server for its API version and tells whether this core can talk to it.</summary>
        static FSharpAsync<CoreMsg> startupMessage() =>
            async.TryWith(bind(API.ApiVersion.Invoke(null), version => ret(CoreMsg.NewApiVersionIsCompatible(ApiVersionModule.isVersionCompatible(ApiVersionModule.API_VERSION, version)))),
                FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e => ret(CoreMsg.NewApiVersionIsCompatible(false))));

        /// <summary>Copies a file of the VFS to the user's Downloads folder, and opens it there if asked to.</summary>
        static FSharpAsync<Unit> downloadFile(Dependencies.VFS vfs, string path, bool open) =>
            bind(vfs.OpenFile(path), stream =>
            {
                // The name comes from the path as the user sees it; File.Create below replaces a
                // file of that name already in Downloads.
                var target = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Config.nameFromPath(vfs.GetMountNormalizedPath(path)));
                // Downloads is created if it is missing.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                using (var file = System.IO.File.Create(target)) new StreamExtensions.IStreamWrapper(stream).CopyTo(file);
                // The VFS stream is closed only after the whole copy.
                stream.Close();
                // Shell execute opens the file with the system's default program for its type.
                if (open) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
                return async.Zero();
            });

        /// <summary>
        /// Makes a new native connection on each call; the unit argument is ignored.
        /// </summary>
        static readonly FSharpFunc<Unit, IRTCPeerConnection> nativePeerConnection =
            FuncConvert.FromFunc<Unit, IRTCPeerConnection>(_ => new WebRTCImplementation.NDRTCPeerConnection());

        // ---- Peers ----

        /// <summary>Makes the connection to a peer; its candidates go to the bridge and its channels to the core.</summary>
        static Tuple<CoreModel, Cmd> AddPeer(CoreModel model, FSharpSet<Guid> groups, PeerId peerId, Cmd cmd)
        {
            // A peer already known keeps its connection; the cmd still runs.
            if (model.peers.ContainsKey(peerId.Id)) return upd(model, cmd);
            var connection = createPeerConnection.Invoke(null);
            var peer = new Peer(peerId, groups, connection, null, null);
            // These callbacks run outside update, so they use the static dispatch; a null
            // candidate is not sent, and the others go to the bridge as JSON.
            connection.OnIceCandidate = FuncConvert.FromAction<RTCPeerConnectionIceEvent>(e =>
            {
                if (e.candidate != null) dispatch(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewSendCandidate(peerId, json(e.candidate.Value))));
            });
            connection.OnDataChannel = FuncConvert.FromAction<RTCDataChannelBase>(dc =>
            {
                // The channel labelled main carries peer calls; every other label is the JSON of a
                // PeerDataChannelMsg, and unsafeFromString throws if it is not.
                if (dc.Label == "main") openMain(peer, dc);
                else dispatch(CoreMsg.NewPeerDataChannelMsg(peerId, dc,
                    Decode.Auto.unsafeFromString<CoreTypes.PeerDataChannelMsg>(dc.Label, null, FSharpOption<ExtraCoders>.Some(Config.extra))));
            });
            // The peer starts with no main channel and no API; openMain and BuildApi fill them in.
            return upd(with(model, peers: model.peers.Add(peerId.Id, peer)), cmd);
        }

        /// <summary>
        /// Defers the add to update through AsyncUpdate, so the ContainsKey check sees the model as
        /// it is then and a peer added in between is not added twice.
        /// </summary>
        static FSharpAsync<Unit> AddPeer(CoreModel model, FSharpSet<Guid> groups, PeerId peerId) =>
            async.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
            {
                dispatch(CoreMsg.NewAsyncUpdate(FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, Cmd>>(m => AddPeer(m, groups, peerId, Cmd.Empty))));
                return async.Zero();
            }));

        /// <summary>The side a peer was announced to waits for that peer's offer.</summary>
        static Tuple<CoreModel, Cmd> InitiatePeerConnection(CoreModel model, PeerId peerId, Cmd cmd) =>
            upd(with(model, connectingPeers: model.connectingPeers.Add(peerId.Id)), cmd);

        /// <summary>The new device's side makes the main channel and the offer, once AddPeer has added the peer.</summary>
        static FSharpAsync<CoreMsg> InitiatePeerConnection(PeerId peerId) =>
            async.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_ =>
            {
                // Reads the shared state rather than a model passed in, because the peer may be
                // added after this work begins.
                var peer = Startup.CoreState.state.peers.TryFind(peerId.Id);
                // Waits 50 ms and looks again, with no limit, until AddPeer has added the peer.
                if (peer == null) return bind(FSharpAsync.Sleep(50), __ => InitiatePeerConnection(peerId));
                var connection = peer.Value.Connection;
                return async.TryWith(bind(connection.CreateDataChannel("main", true), dc =>
                {
                    // openMain runs before the offer is made, so the channel's handlers are in
                    // place before the other side can answer.
                    openMain(peer.Value, dc);
                    // The offer is created, set as the local description, then sent to the peer
                    // through the bridge; any failure goes to handlePeerClosed.
                    return bind(connection.CreateOffer(), offer => bind(connection.SetLocalDescription(offer), __ =>
                        ret(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewSendDescription(peerId, offer)))));
                }), FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e => handlePeerClosed(peer.Value, e)));
            }));

        /// <summary>
        /// The remote offer is set first, then the answer is created and set locally before it is
        /// sent back through the bridge, the order WebRTC requires. Any failure goes to
        /// handleConnectionFailure.
        /// </summary>
        static FSharpAsync<CoreMsg> answerOffer(RTCSessionDescription offer, Peer peer) =>
            async.TryWith(bind(peer.Connection.SetRemoteDescription(offer), _ => bind(peer.Connection.CreateAnswer(), answer =>
                    bind(peer.Connection.SetLocalDescription(answer), __ => ret(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewSendDescription(peer.DeviceId, answer)))))),
                FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e => handleConnectionFailure(peer, e)));

        /// <summary>
        /// Started here rather than returned: success does nothing, a failure runs
        /// handleConnectionFailure and dispatches its message, and an exception or cancellation in
        /// that is dropped.
        /// </summary>
        static void acceptAnswer(RTCSessionDescription answer, Peer peer, FSharpFunc<CoreMsg, Unit> dispatch) =>
            FSharpAsync.StartWithContinuations(peer.Connection.SetRemoteDescription(answer), FuncConvert.FromAction<Unit>(_ => { }),
                FuncConvert.FromAction<Exception>(e => FSharpAsync.StartWithContinuations(handleConnectionFailure(peer, e), dispatch, FuncConvert.FromAction<Exception>(_ => { }),
                    FuncConvert.FromAction<OperationCanceledException>(_ => { }), null)),
                FuncConvert.FromAction<OperationCanceledException>(_ => { }), null);

        /// <summary>Peer calls arrive on the main channel; once it is open, the peer's calls are built (BuildApi).</summary>
        static void openMain(Peer peer, RTCDataChannelBase dc)
        {
            // Wraps the static dispatch as an F# function for the inbox loop.
            var dispatchMsg = FuncConvert.FromAction<CoreMsg>(dispatch);
            // One mailbox per channel, so texts are handled one at a time in arrival order; the
            // peer copy it gets carries this channel as Main.
            var inbox = FSharpMailboxProcessor<string>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(i =>
                peerInboxTask<Unit>(new Peer(peer.DeviceId, peer.Groups, peer.Connection, dc, null), dispatchMsg, i, null)), null);
            // Only text is posted; binary messages on the main channel are ignored.
            dc.OnMessage = FuncConvert.FromAction<object>(m => { if (m is string text) inbox.Post(text); });
            // Closing the channel is reported as the peer leaving, through the bridge message
            // path.
            dc.OnClose = FuncConvert.FromAction<Unit>(_ => dispatch(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peer.DeviceId))));
            // Two messages in this order: the first stores dc as Main and drops the peer from
            // connectingPeers, so BuildApi, handled after it, copies a peer that already has its
            // channel.
            void opened()
            {
                dispatch(CoreMsg.NewAsyncUpdate(FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, Cmd>>(m =>
                {
                    var known = m.peers.TryFind(peer.DeviceId.Id);
                    // A peer removed before its channel opened is not added back.
                    if (known == null) return upd(m);
                    var p = known.Value;
                    return upd(with(m, peers: m.peers.Add(p.DeviceId.Id, new Peer(p.DeviceId, p.Groups, p.Connection, dc, p.bfb)),
                        connectingPeers: m.connectingPeers.Remove(p.DeviceId.Id)));
                })));
                dispatch(CoreMsg.NewBuildApi(peer.DeviceId, PeerAPI.remoteApi(peer.DeviceId, dc)));
            }
            dc.OnOpen = FuncConvert.FromAction<Unit>(_ => opened());
            // A channel that is already open when its handlers are set may not raise OnOpen, so
            // opened runs at once.
            if (dc.ReadyState.Tag == RTCDataChannelState.Tags.Open) opened();
        }

        /// <summary>
        /// Reads one text, handles it and loops; it never returns, so no value of type a is ever
        /// produced.
        /// </summary>
        static FSharpAsync<a> receiveFromPeer<a>(Peer peer, FSharpFunc<CoreMsg, Unit> dispatch, FSharpMailboxProcessor<string> inbox) =>
            bind(inbox.Receive(null), text =>
            {
                handleText(peer, dispatch, text);
                return receiveFromPeer<a>(peer, dispatch, inbox);
            });

        static void sendText<a>(Peer peer, FSharpFunc<CoreMsg, Unit> dispatch, a text) => peer.Main.Send(text);

        /// <summary>A peer call or its answer: '!' and the PeerMsg's JSON.</summary>
        static void handleText<x>(Peer peer, FSharpFunc<CoreMsg, Unit> dispatch, x text)
        {
            // Texts without a leading ! are ignored.
            if (text is not string s || !s.StartsWith('!')) return;
            // The ! is stripped before decoding; text that does not decode is dropped without a
            // reply.
            var decoded = Decode.Auto.fromString<WebRTC.PeerMsg>(s.Substring(1), null, FSharpOption<ExtraCoders>.Some(Config.extra));
            if (decoded.IsOk) dispatch.Invoke(CoreMsg.NewPeerMsg(peer.DeviceId, decoded.ResultValue));
        }

        static Tuple<CoreModel, Cmd> peerMsgUpdate(PeerId peerId, WebRTC.PeerMsg msg, CoreModel model)
        {
            switch (msg)
            {
                // Item1 is the id the caller matches the answer to, Item2 the name of an IPeerAPI
                // property, and Item3 goes to incomingPeerCallback.
                case WebRTC.PeerMsg.Request request:
                    var peer = model.peers.TryFind(peerId.Id);
                    var property = typeof(IPeerAPI).GetProperty(request.Item2);
                    // A request from an unknown peer gets no reply.
                    if (peer == null) return upd(model);
                    // A call can come before this side has noted the channel it came on: it waits for it.
                    if (peer.Value.Main == null) return upd(model, ofAsync(afterDelay(100, () => CoreMsg.NewPeerMsg(peerId, msg))));
                    // An unknown call name is answered at once with an error response, sent with
                    // this device's private key.
                    if (property == null)
                    {
                        peer.Value.Main.SendPeerMsg(model.Keys.Private, WebRTC.PeerMsg.NewResponseError(request.Item1, "No such call: " + request.Item2));
                        return upd(model);
                    }
                    // The call itself runs as a command, after the model step.
                    return upd(model, ListModule.Singleton(incomingPeerCallback<CoreMsg>(model, request.Item1, request.Item3, peer.Value, peer.Value.Main, property)));
                case WebRTC.PeerMsg.Response response:
                    return answer(model, response.Item1, (type, ok, fail) =>
                    {
                        // The answer is decoded to the type AddCallBack registered; a decode error
                        // goes to the fail handler.
                        var value = Decode.AutoModule.LowLevel.fromString<object>(response.Item2, type, null, FSharpOption<ExtraCoders>.Some(Config.extra));
                        if (value.IsOk) ok.Invoke(value.ResultValue); else fail.Invoke(new Exception(value.ErrorValue));
                    });
                case WebRTC.PeerMsg.ResponseError error:
                    // The error text becomes an exception for the fail handler.
                    return answer(model, error.Item1, (type, ok, fail) => fail.Invoke(new Exception(error.Item2)));
                default:
                    return upd(model);
            }
        }

        /// <summary>Hands an answer to the callback AddCallBack registered for it, and forgets the callback.</summary>
        static Tuple<CoreModel, Cmd> answer(CoreModel model, Guid callbackId, Action<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>> run)
        {
            var callback = model.callbacks.TryFind(callbackId);
            // An unknown id, including one already answered, is ignored, so a second answer for
            // the same call does nothing.
            if (callback == null) return upd(model);
            // The handler runs inside update, before the callback is removed.
            run(callback.Value.Item1, callback.Value.Item2, callback.Value.Item3);
            return upd(with(model, callbacks: model.callbacks.Remove(callbackId)));
        }

        static FSharpAsync<Unit> sendPeerResponse(CoreModel model, Guid callbackId, RTCDataChannelBase dataChannel, System.Reflection.PropertyInfo propertyInfo, FSharpResult<object, Exception> result)
        {
            // The type to encode is the first type argument of the property type's second type
            // argument: for FSharpFunc<string, FSharpAsync<long>> that is long.
            var type = propertyInfo.PropertyType.GetGenericArguments()[1].GetGenericArguments()[0];
            // A success is encoded with a cached encoder for that type; a failure sends only the
            // exception message.
            dataChannel.SendPeerMsg(model.Keys.Private, result.IsOk
                ? WebRTC.PeerMsg.NewResponse(callbackId, Encode.toString(0, Encode.AutoModule.LowLevel.generateEncoderCached<object>(type, null, FSharpOption<ExtraCoders>.Some(Config.extra), null).Invoke(result.ResultValue)))
                : WebRTC.PeerMsg.NewResponseError(callbackId, result.ErrorValue.Message));
            return async.Zero();
        }

        // ---- Transfers ----

        static FSharpAsync<Unit> awb(RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt) =>
            new nj(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt).Invoke(null);

        /// <summary>
        /// Delay means receiveReadRequest's work is built only when it is run.
        /// </summary>
        static FSharpAsync<T> awc<T>(TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, Streams.IStream readFileStream, FSharpMailboxProcessor<string> inbox,
            FSharpRef<long> totalBytesRead, byte[] slidingBuffer) =>
            async.Delay(receiveReadRequest<T>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer));

        /// <summary>
        /// Logged to the server and the console, then ends normally, so the failure goes no
        /// further.
        /// </summary>
        static FSharpAsync<Unit> handleTransferFailure(Exception e)
        {
            logError(e);
            Console.WriteLine($"Transfer failed: {e.Message}");
            return async.Zero();
        }

        internal sealed partial class HandleTransferRequestBody
        {
            /// <summary>
            /// Any exception from StartOnNewThread goes to TransferFailureHandler, whose Some is
            /// unwrapped here.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) =>
                async.TryWith(async.Delay(new StartOnNewThread(peerId, dataChannel, model, transferRequest)),
                    FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(e => TransferFailureHandler.Instance.Invoke(e).Value));
        }

        internal sealed class ne(RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt)
            : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Runs writeLoop with the stored values each time it is invoked.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) => writeLoop(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt);
        }

        internal sealed partial class ni
        {
            public FSharpAsync<Unit> computation;
            internal ni(FSharpAsync<Unit> computation) { this.computation = computation; }
        }

        internal static class nh
        {
            /// <summary>A write loop that fails is logged and ends.</summary>
            internal static readonly FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>> azn =
                FuncConvert.FromFunc<Exception, FSharpOption<FSharpAsync<Unit>>>(e => FSharpOption<FSharpAsync<Unit>>.Some(handleTransferFailure(e)));
        }

        // ---- Sign-in ----

        static FSharpAsync<DeviceRegistration> generateDevice(CoreModel model) => ret(new DeviceRegistration());

        /// <summary>Keeps the token, tells the caller, and joins the bridge with it.</summary>
        static FSharpAsync<CoreMsg> handleLoginToken(TokenResult token, CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail)
        {
            // onSuccess hears of the token before the model holds it, on whichever thread runs
            // this work.
            onSuccess.Invoke(token.Token);
            // The token is stored, the in-progress flag cleared and the bridge asked for this
            // device's group, all in one step.
            return ret(CoreMsg.NewAsyncUpdate(FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, Cmd>>(m =>
                bridgeConnectWithState(with(m, loginToken: FSharpOption<TokenResult>.Some(token), loginInProgress: false), BridgeConnectionState.InitialState, null))));
        }

        /// <summary>
        /// onFail is told first; then the error is logged and the flag reset.
        /// </summary>
        static FSharpAsync<CoreMsg> awg(FSharpFunc<Unit, Unit> onFail, Exception e) { onFail.Invoke(null); return awh(e); }

        static FSharpAsync<CoreMsg> awh(Exception e)
        {
            logError(e);
            // ResetLoginInProgress.Instance is posted as the update, so the flag is cleared
            // against the current model.
            return ret(CoreMsg.NewAsyncUpdate(ResetLoginInProgress.Instance));
        }

        static FSharpAsync<CoreMsg> awi(FSharpFunc<Unit, Unit> onFail, Exception e) => awg(onFail, e);

        static FSharpAsync<CoreMsg> awj(Exception e) => awh(e);

        internal sealed partial class LoginWithNewDevice
        {
            public CoreModel model;
            public FSharpFunc<string, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;
            public LoginModel loginModel;
        }

        /// <summary>Logs in with the new device: a token goes on to handleLoginToken, an error to onFail.</summary>
        internal sealed class qn(CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel)
            : FSharpFunc<DeviceRegistration, FSharpAsync<CoreMsg>>
        {
            public override FSharpAsync<CoreMsg> Invoke(DeviceRegistration device) =>
                bind(API.Login.Invoke(Tuple.Create(loginModel, device)), result =>
                {
                    // An Ok result goes on to handleLoginToken.
                    if (result.IsOk) return handleLoginToken(result.ResultValue, model, onSuccess, onFail);
                    // An error result calls onFail and resets the flag, without logging.
                    onFail.Invoke(null);
                    return ret(CoreMsg.NewAsyncUpdate(ResetLoginInProgress.Instance));
                });
        }

        /// <summary>Tries the login again against the model as it is now.</summary>
        internal sealed class qf(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel) : FSharpFunc<Unit, FSharpAsync<CoreMsg>>
        {
            /// <summary>
            /// Reads Startup.CoreState.state when invoked, so the retry sees the model as it is
            /// then.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) => async.Delay(new LoginComputation(Startup.CoreState.state, onSuccess, onFail, loginModel));
        }

        internal sealed class qg(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder) : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            /// <summary>
            /// Runs computation in the given async activation and then binder; a low-level form of
            /// Async.Bind.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) => AsyncPrimitives.Bind(ctxt, computation, binder);
        }

        // ---- The module's values (Startup.CoreState) ----

        internal static class ao { internal static readonly FSharpFunc<CoreMsg, Unit> awk = FuncConvert.FromAction<CoreMsg>(_ => { }); }

        /// <summary>The running core as the module sees it: its model, dispatch and events.</summary>
        internal sealed class ap : ICoreClient<CoreModel, CoreMsg>
        {
            /// <summary>
            /// Reads the shared state, which update writes on each step.
            /// </summary>
            public CoreModel Model => Startup.CoreState.state;
            /// <summary>
            /// Goes to whatever onTick holds; watchFiles sets it to the running core's dispatch.
            /// </summary>
            public void Dispatch(CoreMsg msg) => Startup.CoreState.onTick.Invoke(msg);
            public IObservable<Tuple<CoreModel, CoreModel, CoreMsg>> Events => Startup.CoreState.tickEvent.Publish;
            /// <summary>
            /// Does nothing, so disposing this view leaves the core running.
            /// </summary>
            public void Dispose() { }
        }

        /// <summary>Tells the server of an event, numbered for the log; a failure to tell it is only printed.</summary>
        internal static class ar
        {
            internal static readonly FSharpFunc<EventType, Unit> awm = FuncConvert.FromAction<EventType>(evt =>
            {
                // Interlocked gives each event its own number across threads; the number appears
                // only in the failure message.
                var n = Interlocked.Increment(ref Startup.CoreState.onEventTickNextRequestId);
                // None before sign-in, or while state is still null.
                var token = OptionModule.Map(FuncConvert.FromFunc<TokenResult, string>(t => t.Token), Startup.CoreState.state?.LoginToken);
                // Sent without waiting; success is ignored and cancellation dropped.
                FSharpAsync.StartWithContinuations(async.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => API.Event.Invoke(Tuple.Create(token, evt)))),
                    FuncConvert.FromAction<Unit>(_ => { }), FuncConvert.FromAction<Exception>(e => Console.WriteLine($"Event {n} not sent: {e.Message}")),
                    FuncConvert.FromAction<OperationCanceledException>(_ => { }), null);
            });
        }

        /// <summary>
        /// Adds a handler to the app's UnhandledException event; au below removes it.
        /// </summary>
        internal static class at { internal static readonly FSharpFunc<UnhandledExceptionEventHandler, Unit> awn = FuncConvert.FromAction<UnhandledExceptionEventHandler>(h => Startup.CoreState.app.UnhandledException += h); }
        internal static class au { internal static readonly FSharpFunc<UnhandledExceptionEventHandler, Unit> awo = FuncConvert.FromAction<UnhandledExceptionEventHandler>(h => Startup.CoreState.app.UnhandledException -= h); }
        /// <summary>
        /// Turns a curried F# function into the .NET handler delegate that at and au take.
        /// </summary>
        internal static class aw
        {
            internal static readonly FSharpFunc<FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>, UnhandledExceptionEventHandler> awp =
                FuncConvert.FromFunc<FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>, UnhandledExceptionEventHandler>(f => (s, e) => FSharpFunc<object, UnhandledExceptionEventArgs>.InvokeFast(f, s, e));
        }
        internal static class az
        {
            internal static readonly FSharpFunc<UnhandledExceptionEventArgs, Unit> aws = FuncConvert.FromAction<UnhandledExceptionEventArgs>(e =>
            {
                // An exception object that is not an Exception is wrapped in one carrying its
                // text.
                var exn = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
                // errorEvent gets the current state with the error, and then the server is told.
                Startup.CoreState.errorEvent.Trigger(Tuple.Create(Startup.CoreState.state, exn));
                logError(exn);
            });
        }
        /// <summary>
        /// Adds a handler to TaskScheduler.UnobservedTaskException; bb removes it.
        /// </summary>
        internal static class ba { internal static readonly FSharpFunc<EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>, Unit> awt = FuncConvert.FromAction<EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>>(h => System.Threading.Tasks.TaskScheduler.UnobservedTaskException += h); }
        internal static class bb { internal static readonly FSharpFunc<EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>, Unit> awu = FuncConvert.FromAction<EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>>(h => System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= h); }
        /// <summary>
        /// The same adapter as aw, for unobserved task exceptions.
        /// </summary>
        internal static class bd
        {
            internal static readonly FSharpFunc<FSharpFunc<object, FSharpFunc<System.Threading.Tasks.UnobservedTaskExceptionEventArgs, Unit>>, EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>> awv =
                FuncConvert.FromFunc<FSharpFunc<object, FSharpFunc<System.Threading.Tasks.UnobservedTaskExceptionEventArgs, Unit>>, EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>>(f => (s, e) => FSharpFunc<object, System.Threading.Tasks.UnobservedTaskExceptionEventArgs>.InvokeFast(f, s, e));
        }
        internal static class bg
        {
            internal static readonly FSharpFunc<System.Threading.Tasks.UnobservedTaskExceptionEventArgs, Unit> awy = FuncConvert.FromAction<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(e =>
            {
                // Marked observed first, so the runtime treats the exception as handled.
                e.SetObserved();
                Startup.CoreState.errorEvent.Trigger(Tuple.Create<CoreModel, Exception>(Startup.CoreState.state, e.Exception));
                logError(e.Exception);
            });
        }

        /// <summary>Runs the named actions posted to the module's processor one at a time; one that fails is logged.</summary>
        internal static class bn
        {
            /// <summary>
            /// The processor body is loop over its own inbox.
            /// </summary>
            internal static readonly FSharpFunc<FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>>, FSharpAsync<Unit>> awz =
                FuncConvert.FromFunc<FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>>, FSharpAsync<Unit>>(loop);

            /// <summary>
            /// Jobs run in arrival order, one at a time; a failing one is printed with its name and
            /// the loop goes on.
            /// </summary>
            static FSharpAsync<Unit> loop(FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox) =>
                bind(inbox.Receive(null), job =>
                {
                    try { job.Item2.Invoke(null); }
                    catch (Exception e) { Console.WriteLine($"{job.Item1} failed: {e.Message}"); }
                    // The recursion is the loop; it never ends on its own.
                    return loop(inbox);
                });
        }
    }
}
