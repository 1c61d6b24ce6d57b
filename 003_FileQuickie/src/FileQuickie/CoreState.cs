/*
 * Builds the client's starting model from values kept in local storage, and writes back any
 * defaults it picks so that later starts reuse them. It also chooses the peer connection factory,
 * sets up the virtual file system's named mounts and publishes the model in the module's state. It
 * then returns one batch of start-up commands. The remaining helpers wrap a peer and a dispatch
 * function into F# closures or asyncs. Two of them turn a peer failure into a PeerDisconnected
 * bridge message for that peer's device.
 */
using FileQuickie.Dependencies;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Shared.BridgeMessages;
using Shared.Client;
using System;
using System.Linq;
using static FileQuickie.CoreTypes;

namespace FileQuickie
{
    using BR = FSharpFunc<CoreTypes.CoreMsg, Unit>;
    using S = FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>;
    using BridgeHub = Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>;
    using HubBuilder = Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<ServerBridgeMsg, Unit, Unit, ClientBridgeMsg, Unit, CoreTypes.CoreMsg>;
    using VFS = Dependencies.VFS;

    public static partial class CoreState
    {
        /// <summary>
        /// Returns the new model together with the command list for the Elmish loop. The private
        /// key is read first because both the KeyPair and the peer listener need it.
        /// </summary>
        public static Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<BR, Unit>>> init(CoreTypes.Dependencies dependencies)
        {
            var privateKey = dependencies.LocalStorage.CreateOrGetPrivateKey();
            // The URI-safe Base64 form of the private key becomes the second field of the KeyPair
            // below.
            var uriidOfPrivateKey = Security.ToURIBase64(privateKey);
            var name = dependencies.LocalStorage.load.Invoke("Name");
            // A null or empty stored name gets a generated one, which is saved so the next start
            // loads it.
            if (string.IsNullOrEmpty(name))
            {
                name = dependencies.GenerateName.Invoke(null);
                FSharpFunc<string, string>.InvokeFast(dependencies.LocalStorage.save, "Name", name);
            }
            var settingsServer = dependencies.LocalStorage.load.Invoke("DevSettingsServer");
            // A missing, empty or whitespace-only override leaves Config.server as it was.
            if (settingsServer != null && !string.IsNullOrWhiteSpace(settingsServer))
                Config.server = settingsServer;
            var settingsChunkSize = dependencies.LocalStorage.load.Invoke("DevSettingsChunkSize");
            if (settingsChunkSize != null && !string.IsNullOrWhiteSpace(settingsChunkSize))
            {
                // Values that don't parse are ignored. For example "65536" sets chunkSize to
                // 65536, while "abc" leaves it unchanged.
                if (Int64.TryParse(settingsChunkSize, out var l))
                    Config.chunkSize = l;
            }
            var apiVersion = dependencies.LocalStorage.load.Invoke("ApiVersion");
            var peerApiVersion = dependencies.LocalStorage.load.Invoke("PeerApiVersion");
            // A matching stored version does nothing. Any other value, including a missing one, is
            // logged and overwritten, and the peer API version below is handled the same way.
            if (apiVersion == "0.8.4124")
            {

            }
            else
            {
                Console.Out.WriteLine($"Migrating api from {apiVersion} to 0.8.4124");
                FSharpFunc<string, string>.InvokeFast(dependencies.LocalStorage.save, "ApiVersion", "0.8.4124");
            }

            if (peerApiVersion == "0.5.3242")
            {

            }
            else
            {
                Console.Out.WriteLine($"Migrating peer api from {peerApiVersion} to 0.5.3242");
                FSharpFunc<string, string>.InvokeFast(dependencies.LocalStorage.save, "PeerApiVersion", "0.5.3242");
            }
            var useNative = dependencies.LocalStorage.load.Invoke("UseNative");
            // The match is case-sensitive. Null or empty gives true except on iOS, exactly "True"
            // gives true, and anything else, such as "true" or "False", gives false.
            var useNativeB = useNative switch
            {
                null => dependencies.DeviceType != DeviceType.IOS,
                "" => dependencies.DeviceType != DeviceType.IOS,
                "True" => true,
                _ => false,
            };
            Console.Out.WriteLine($"UseNative:{(useNativeB ? "true" : "false")}");
            // Only the true case swaps the global factory; otherwise createPeerConnection keeps
            // whatever value it already holds.
            if (useNativeB)
                CoreTypes.createPeerConnection = nativePeerConnection;
            // bool.ToString writes "True" or "False", so the next start takes an explicit branch
            // of the switch above instead of the device default.
            FSharpFunc<string, string>.InvokeFast(dependencies.LocalStorage.save, "UseNative", useNativeB.ToString());
            var mappedPaths = dependencies.LocalStorage.GetMappedPaths();
            // The VFS gets downloadFile as its callback, taking the VFS, a path string and a flag.
            var fileSystem = new VFS("AlbeVex", FuncConvert.FromFunc<VFS, string, bool, FSharpAsync<Unit>>(downloadFile));
            FSharpMap<string, CoreTypes.Peer> peers = MapModule.Empty<string, CoreTypes.Peer>();
            var handlers = MapModule.Empty<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>>();
            // The model holds mappedPaths and also a reverse map built by swapping each id/path
            // pair into path to id. If two ids share a path, only one of them survives in the
            // reverse map.
            var state = new CoreTypes.CoreModel(new KeyPair(privateKey, uriidOfPrivateKey, null, ""), peers, handlers, BridgeConnectionState.InitialState, null, dependencies, name, SetModule.Empty<string>(), null, mappedPaths, MapModule.OfArray((from arr in MapModule.ToArray(mappedPaths) select new Tuple<string, Guid>(arr.Item2, arr.Item1)).ToArray()), MapModule.Empty<Guid, Device>(), fileSystem, false, FSharpOption<bool>.None);
            // Each of the two fixed mount ids gets a display path and an icon override.
            state.VFS.AddMountNormalizedPath("/8ddcca43-3362-48cb-b076-bdd604e05722", "/My Devices");
            state.VFS.AddMountIconOverides("/8ddcca43-3362-48cb-b076-bdd604e05722", new IconOverrides(FSharpOption<Icon>.Some(Icon.Devices), null));
            state.VFS.AddMountNormalizedPath("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", "/Shared With Me");
            state.VFS.AddMountIconOverides("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", new IconOverrides(FSharpOption<Icon>.Some(Icon.Group), null));
            // The module's state is assigned before the setup commands are built and before the peer
            // listener starts, so the code those commands run sees this model.
            Startup.CoreState.state = state;
            // The listener's async is built here and handed to the batch, whose result dispatches
            // the message it finally produces.
            FSharpAsync<CoreTypes.CoreMsg> peerListenerTask = listenForPeers(dependencies, privateKey);
            Console.Out.WriteLine($"Server: {Config.server}");
            // Starts file watching, the start-up message, the peer listener and the hub connection
            // as one batch. Once the hub connects, it reports back through NewRegisterHub.
            var setupCommands = Elmish.Cmd.batch<FSharpList<S>, CoreTypes.CoreMsg>(ListModule.OfArray(new[]
                                                       {
                                                           ListModule.Singleton(FuncConvert.FromAction<BR>(watchFiles)),
                                                           Elmish.Cmd.OfAsync.result(startupMessage()),
                                                           Elmish.Cmd.OfAsync.result(peerListenerTask),
                                                           Fable.SignalR.Elmish.Cmd.SignalRModule.connect<ServerBridgeMsg, ClientBridgeMsg, CoreTypes.CoreMsg>(
                                                               FuncConvert.FromFunc<BridgeHub, CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewRegisterHub),
                                                               FuncConvert.FromFunc<HubBuilder, HubBuilder>(configureHub))
                                                       }));
            // The model returned here is the same instance already stored in
            // Startup.CoreState.state.
            return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<BR, Unit>>>(state, setupCommands);
        }
        /// <summary>
        /// Logs the error through logEvent and the console, then returns an already-completed async
        /// whose message marks this peer's device as disconnected.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> handleConnectionFailure(CoreTypes.Peer peer, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.WriteLine($"Error setting up peer from offer: {e.Message}");
            var n = CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peer.DeviceId));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(n);
        }
        /// <summary>
        /// Delay postpones calling receiveFromPeer until the async is run, so each run builds a
        /// fresh receive loop. The unit argument is not used.
        /// </summary>
        internal static FSharpAsync<a> peerInboxTask<a>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch, FSharpMailboxProcessor<string> inbox, Unit unitVar0)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<a>>(_ => receiveFromPeer<a>(peer, dispatch, inbox)));
        }
        internal static FSharpFunc<a, Unit> sendTextToPeer<a>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
        {
            // Each call hands its text to sendText together with the captured peer and dispatch.
            return FuncConvert.FromAction<a>(text => sendText(peer, dispatch, text));
        }
        internal static FSharpFunc<x, Unit> peerHandleText<x>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
        {
            // Each call hands its text to handleText together with the captured peer and dispatch.
            return FuncConvert.FromAction<x>(text => handleText(peer, dispatch, text));
        }
        /// <summary>
        /// Works the same way as handleConnectionFailure, with only the console message text being
        /// different.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> handlePeerClosed(CoreTypes.Peer peer, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.WriteLine($"Error setting up peer initiating: {e.Message}");
            var n = CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peer.DeviceId));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(n);
        }
    }
}
