/*
 * Defines the core's immutable state, its message union and the records that describe peers,
 * transfers and platform hooks, plus a few async and event helpers used around them. CoreModel
 * holds everything the core knows: keys, peers keyed by id, pending answer callbacks, the bridge
 * hub, shared folders and login state. CoreMsg cases each carry one change or event; AsyncUpdate
 * instead carries a function from one model to the next model and its commands. StringStorage
 * wraps load/save/clear functions, and createFileStringStorage backs them with one JSON file. On
 * the transfer side, NetworkStream routes a data channel's messages to itself, while bdp places
 * each received range chunk into the caller's buffer and signals when the range is complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fable.Remoting.DotnetClient;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Shared.BridgeMessages;
using Shared.Client;
using BridgeHub = Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>;
using Cmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<FileQuickie.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace FileQuickie
{
    public static partial class CoreTypes
    {
        /// <summary>The server's API; built on each read, since init may point Config.server elsewhere.</summary>
        public static IDefaultApi API =>
            Remoting.buildProxy<IDefaultApi>(Remoting.withRouteBuilder(FuncConvert.FromFunc<string, string, string>(Route.builder), Remoting.createApi(Config.server)));

        /// <summary>Makes the peer connections; init swaps in the native one when UseNative is on.</summary>
        public static FSharpFunc<Unit, WebRTC.IRTCPeerConnection> createPeerConnection =
            FuncConvert.FromFunc<Unit, WebRTC.IRTCPeerConnection>(_ => new WebRTCImplementation.DRTCPeerConnection());

        /// <summary>
        /// Runs a and turns its outcome into a value: FSharpAsync.Catch yields Choice1Of2 on
        /// success and Choice2Of2 with the exception on failure, which become Ok and Error, so a
        /// failing call ends as an Error result instead of throwing into the caller.
        /// </summary>
        public static FSharpAsync<FSharpResult<T, Exception>> catchAsync<T>(FSharpAsync<T> a) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Catch(a), FuncConvert.FromFunc<FSharpChoice<T, Exception>, FSharpAsync<FSharpResult<T, Exception>>>(c =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Return(c is FSharpChoice<T, Exception>.Choice1Of2 ok
                    ? FSharpResult<T, Exception>.NewOk(ok.Item) : FSharpResult<T, Exception>.NewError(((FSharpChoice<T, Exception>.Choice2Of2)c).Item))));

        public static class AsyncMethods
        {
            /// <summary>
            /// Boxes the result of a, so an async of any T becomes an async of object; this matches
            /// the object-taking success callbacks that CoreModel.callbacks stores, e.g. an async
            /// giving 5 becomes one giving the boxed 5.
            /// </summary>
            public static FSharpAsync<object> Unbox<T>(FSharpAsync<T> a) =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(a, FuncConvert.FromFunc<T, FSharpAsync<object>>(v => ExtraTopLevelOperators.DefaultAsyncBuilder.Return<object>(v)));
        }

        /// <summary>
        /// The device's key material: the private key bytes, an optional public key, and an id
        /// string for each.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class KeyPair
        {
            public KeyPair(byte[] @private, string privateURIId, FSharpOption<byte[]> @public, string publicURIId)
            {
                Private = @private; PrivateURIId = privateURIId; Public = @public; PublicURIId = publicURIId;
            }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public byte[] Private { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1)] public string PrivateURIId { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpOption<byte[]> Public { get; }
            [CompilationMapping(SourceConstructFlags.Field, 3)] public string PublicURIId { get; }
        }

        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class CoreModel
        {
            /// <summary>
            /// Immutable record: every change builds a new CoreModel with all fifteen fields, so
            /// adding a field means changing this constructor and each call to it.
            /// </summary>
            public CoreModel(KeyPair keys, FSharpMap<string, Peer> peers, FSharpMap<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbacks,
                BridgeConnectionState bridgeState, FSharpOption<BridgeHub> bridgeSend, Dependencies dependencies, string name, FSharpSet<string> connectingPeers,
                FSharpOption<TokenResult> loginToken, FSharpMap<Guid, string> mappedPaths, FSharpMap<string, Guid> mappedPathIds, FSharpMap<Guid, Device> devices,
                FileQuickie.Dependencies.VFS vfs, bool loginInProgress, FSharpOption<bool> apiVersionCompatible)
            {
                Keys = keys; this.peers = peers; this.callbacks = callbacks; this.bridgeState = bridgeState; this.bridgeSend = bridgeSend; Dependencies = dependencies;
                Name = name; this.connectingPeers = connectingPeers; LoginToken = loginToken; MappedPaths = mappedPaths; MappedPathIds = mappedPathIds; Devices = devices;
                VFS = vfs; LoginInProgress = loginInProgress; ApiVersionCompatible = apiVersionCompatible;
            }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public KeyPair Keys { get; }
            /// <summary>Keyed by PeerId.Id.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpMap<string, Peer> peers { get; }
            /// <summary>What AddCallBack registered: the answer's type, and what to call with the answer or the failure.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpMap<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbacks { get; }
            /// <summary>
            /// The bridge's connection state, kept apart from bridgeSend, which holds the hub
            /// itself when there is one.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 3)] public BridgeConnectionState bridgeState { get; }
            [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpOption<BridgeHub> bridgeSend { get; }
            [CompilationMapping(SourceConstructFlags.Field, 5)] public Dependencies Dependencies { get; }
            [CompilationMapping(SourceConstructFlags.Field, 6)] public string Name { get; }
            /// <summary>Ids of the peers a connection is being set up with.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 7)] public FSharpSet<string> connectingPeers { get; }
            [CompilationMapping(SourceConstructFlags.Field, 8)] public FSharpOption<TokenResult> LoginToken { get; }
            /// <summary>
            /// Share id to local folder path; MappedPathIds runs the other way, so a change made to
            /// one and not the other leaves the two lookups disagreeing.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 9)] public FSharpMap<Guid, string> MappedPaths { get; }
            [CompilationMapping(SourceConstructFlags.Field, 10)] public FSharpMap<string, Guid> MappedPathIds { get; }
            /// <summary>
            /// Devices keyed by Guid, separate from peers, which are keyed by the string PeerId.Id.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 11)] public FSharpMap<Guid, Device> Devices { get; }
            [CompilationMapping(SourceConstructFlags.Field, 12)] public FileQuickie.Dependencies.VFS VFS { get; }
            /// <summary>
            /// Set while a login is under way.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 13)] public bool LoginInProgress { get; }
            /// <summary>
            /// Three states: None, Some true and Some false, filled from the ApiVersionIsCompatible
            /// message's bool.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 14)] public FSharpOption<bool> ApiVersionCompatible { get; }
        }

        public partial class CoreMsg
        {
            /// <summary>
            /// The tag values are not consecutive (10 is followed by 13), so a case's tag is not
            /// its position in this list; compare Tag against these constants.
            /// </summary>
            public static class Tags
            {
                public const int BridgeMsg = 0, RegisterHub = 1, RTCConfigMsg = 2, PeerDataChannelMsg = 3, PeerMsg = 4, AddCallBack = 5, BuildApi = 6,
                    AsyncUpdate = 7, Name = 8, LoginAttempt = 9, RegisterAttempt = 10, ApiVersionIsCompatible = 13, AddMappedPath = 14;
            }
            /// <summary>
            /// Internal, so only the nested case classes can make a CoreMsg, and each passes its
            /// own tag.
            /// </summary>
            internal CoreMsg(int tag) { Tag = tag; }
            public int Tag { get; }
            /// <summary>
            /// Formats the message with F#'s %+A structural printing, which shows the case and its
            /// fields.
            /// </summary>
            public override string ToString() => ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<CoreMsg, string>, Unit, string, string, CoreMsg>("%+A")).Invoke(this);
            internal object __DebugDisplay() => ToString();

            /// <summary>
            /// Factory methods: each wraps its arguments in the matching case class and returns it
            /// typed as the base CoreMsg.
            /// </summary>
            public static CoreMsg NewBridgeMsg(ClientBridgeMsg item) => new BridgeMsg(item);
            public static CoreMsg NewRegisterHub(BridgeHub item) => new RegisterHub(item);
            public static CoreMsg NewRTCConfigMsg(CoreTypes.RTCConfigMsg item) => new RTCConfigMsg(item);
            public static CoreMsg NewPeerDataChannelMsg(PeerId item1, WebRTC.RTCDataChannelBase item2, CoreTypes.PeerDataChannelMsg item3) => new PeerDataChannelMsg(item1, item2, item3);
            public static CoreMsg NewPeerMsg(PeerId item1, WebRTC.PeerMsg item2) => new PeerMsg(item1, item2);
            /// <summary>
            /// Registers a pending answer: item1 is the id it is filed under in
            /// CoreModel.callbacks, item2 the answer's expected type, item3 the success call taking
            /// the boxed answer, item4 the failure call.
            /// </summary>
            public static CoreMsg NewAddCallBack(Guid item1, Type item2, FSharpFunc<object, Unit> item3, FSharpFunc<Exception, Unit> item4) => new AddCallBack(item1, item2, item3, item4);
            public static CoreMsg NewBuildApi(PeerId item1, IPeerAPI item2) => new BuildApi(item1, item2);
            /// <summary>
            /// Carries an update function instead of data: it maps a model to the next model plus
            /// the commands to run.
            /// </summary>
            public static CoreMsg NewAsyncUpdate(FSharpFunc<CoreModel, Tuple<CoreModel, Cmd>> item) => new AsyncUpdate(item);
            public static CoreMsg NewName(string item) => new Name(item);
            /// <summary>
            /// A login with the model to send, a call for failure and a call taking a string on
            /// success.
            /// </summary>
            public static CoreMsg NewLoginAttempt(LoginModel item1, FSharpFunc<Unit, Unit> onFail, FSharpFunc<string, Unit> onSuccess) => new LoginAttempt(item1, onFail, onSuccess);
            /// <summary>
            /// Like LoginAttempt, but the success call takes no value.
            /// </summary>
            public static CoreMsg NewRegisterAttempt(RegisterModel register, FSharpFunc<Unit, Unit> onFail, FSharpFunc<Unit, Unit> onSuccess) => new RegisterAttempt(register, onFail, onSuccess);
            public static CoreMsg NewApiVersionIsCompatible(bool item) => new ApiVersionIsCompatible(item);
            /// <summary>
            /// A share id, a path and the members to share it with.
            /// </summary>
            public static CoreMsg NewAddMappedPath(Guid item1, string item2, FSharpList<ShareMember> item3) => new AddMappedPath(item1, item2, item3);

            /// <summary>
            /// Each case class keeps its payload in readonly internal fields and exposes them as
            /// Item properties; the CompilationMapping numbers are the case's index and then the
            /// field's index within that case.
            /// </summary>
            public class BridgeMsg : CoreMsg
            {
                internal readonly ClientBridgeMsg item;
                internal BridgeMsg(ClientBridgeMsg item) : base(Tags.BridgeMsg) { this.item = item; }
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public ClientBridgeMsg Item => item;
            }
            public class RegisterHub : CoreMsg
            {
                internal readonly BridgeHub item;
                internal RegisterHub(BridgeHub item) : base(Tags.RegisterHub) { this.item = item; }
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public BridgeHub Item => item;
            }
            public class RTCConfigMsg : CoreMsg
            {
                internal readonly CoreTypes.RTCConfigMsg item;
                internal RTCConfigMsg(CoreTypes.RTCConfigMsg item) : base(Tags.RTCConfigMsg) { this.item = item; }
                [CompilationMapping(SourceConstructFlags.Field, 2, 0)] public CoreTypes.RTCConfigMsg Item => item;
            }
            /// <summary>
            /// Names the peer, the data channel involved and what happened on that channel.
            /// </summary>
            public class PeerDataChannelMsg : CoreMsg
            {
                internal readonly PeerId item1;
                internal readonly WebRTC.RTCDataChannelBase item2;
                internal readonly CoreTypes.PeerDataChannelMsg item3;
                internal PeerDataChannelMsg(PeerId item1, WebRTC.RTCDataChannelBase item2, CoreTypes.PeerDataChannelMsg item3) : base(Tags.PeerDataChannelMsg)
                { this.item1 = item1; this.item2 = item2; this.item3 = item3; }
                [CompilationMapping(SourceConstructFlags.Field, 3, 0)] public PeerId Item1 => item1;
                [CompilationMapping(SourceConstructFlags.Field, 3, 1)] public WebRTC.RTCDataChannelBase Item2 => item2;
                [CompilationMapping(SourceConstructFlags.Field, 3, 2)] public CoreTypes.PeerDataChannelMsg Item3 => item3;
            }
            public class PeerMsg : CoreMsg
            {
                internal readonly PeerId item1;
                internal readonly WebRTC.PeerMsg item2;
                internal PeerMsg(PeerId item1, WebRTC.PeerMsg item2) : base(Tags.PeerMsg) { this.item1 = item1; this.item2 = item2; }
                [CompilationMapping(SourceConstructFlags.Field, 4, 0)] public PeerId Item1 => item1;
                [CompilationMapping(SourceConstructFlags.Field, 4, 1)] public WebRTC.PeerMsg Item2 => item2;
            }
        }

        /// <summary>
        /// Debugger views for cases whose classes are not shown in full here; each lists the
        /// payload fields, and the LoginAttempt and RegisterAttempt views show the model only, not
        /// the callbacks.
        /// </summary>
        internal class BuildApiDebugView(CoreMsg.BuildApi obj) { public PeerId Item1 => obj.item1; public IPeerAPI Item2 => obj.item2; }
        internal class AsyncUpdateDebugView(CoreMsg.AsyncUpdate obj) { public FSharpFunc<CoreModel, Tuple<CoreModel, Cmd>> Item => obj.item; }
        internal class NameDebugView(CoreMsg.Name obj) { public string Item => obj.item; }
        internal class LoginAttemptDebugView(CoreMsg.LoginAttempt obj) { public LoginModel Item1 => obj.item1; }
        internal class RegisterAttemptDebugView(CoreMsg.RegisterAttempt obj) { public RegisterModel Item1 => obj._register; }
        internal class ApiVersionIsCompatibleDebugView(CoreMsg.ApiVersionIsCompatible obj) { public bool Item => obj.item; }
        internal class AddMappedPathDebugView(CoreMsg.AddMappedPath obj) { public Guid Item1 => obj.item1; public string Item2 => obj.item2; }

        /// <summary>A device of the user that this core knows of, and how to reach it.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class Peer
        {
            /// <summary>
            /// One record per known device; the connection, main channel and bfb are set as the
            /// peer's connection progresses.
            /// </summary>
            public Peer(PeerId deviceId, FSharpSet<Guid> groups, WebRTC.IRTCPeerConnection connection, WebRTC.RTCDataChannelBase main, IPeerAPI bfb)
            {
                DeviceId = deviceId; Groups = groups; Connection = connection; Main = main; this.bfb = bfb;
            }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public PeerId DeviceId { get; }
            /// <summary>The groups (users) the peer belongs to.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpSet<Guid> Groups { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2)] public WebRTC.IRTCPeerConnection Connection { get; }
            /// <summary>The channel labelled main, which carries the peer calls, once it is open.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 3)] public WebRTC.RTCDataChannelBase Main { get; }
            /// <summary>The peer's calls, once BuildApi has made them.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)] public IPeerAPI bfb { get; }
        }

        /// <summary>A file transfer a peer asks for on a data channel of its own.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class TransferRequest : IEquatable<TransferRequest>, IStructuralEquatable, IComparable<TransferRequest>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// What a peer asks to download: a path, whether chunks come as raw bytes or text, and
            /// the chunk size in bytes.
            /// </summary>
            public TransferRequest(string path, DownloadType downloadType, int chunkSize) { this.path = path; this.downloadType = downloadType; ChunkSize = chunkSize; }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public string path { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1)] public DownloadType downloadType { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2)] public int ChunkSize { get; }

            /// <summary>
            /// DownloadType is compared by Tag alone, which is full equality because both of its
            /// cases carry no fields.
            /// </summary>
            public bool Equals(TransferRequest other) => other != null && path == other.path && downloadType.Tag == other.downloadType.Tag && ChunkSize == other.ChunkSize;
            public override bool Equals(object obj) => Equals(obj as TransferRequest);
            /// <summary>
            /// The comparer argument is ignored; equality is always the field-by-field check above.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp) => Equals(obj as TransferRequest);
            /// <summary>
            /// Hashes the same three parts that Equals compares, so equal requests always hash
            /// alike.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(path, downloadType.Tag, ChunkSize);
            public int GetHashCode(IEqualityComparer comp) => GetHashCode();
            /// <summary>
            /// Orders by path (ordinal), then DownloadType tag with Binary (0) before Compatible
            /// (1), then chunk size; e.g. ("a", Binary, 1024) against ("a", Compatible, 512) gives
            /// -1 at the tag step, before sizes are looked at.
            /// </summary>
            public int CompareTo(TransferRequest other)
            {
                // A null sorts before any request.
                if (other == null) return 1;
                var c = string.CompareOrdinal(path, other.path);
                if (c != 0) return c;
                c = downloadType.Tag.CompareTo(other.downloadType.Tag);
                return c != 0 ? c : ChunkSize.CompareTo(other.ChunkSize);
            }
            /// <summary>
            /// The cast throws InvalidCastException for an object that is not a TransferRequest; a
            /// null object passes through as null and gives 1.
            /// </summary>
            public int CompareTo(object obj) => CompareTo((TransferRequest)obj);
            public int CompareTo(object obj, IComparer comp) => CompareTo((TransferRequest)obj);
        }

        /// <summary>Asks the sending side of a transfer for bfi bytes from position bfh.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class ReadRequest
        {
            /// <summary>
            /// bfh is a long file position, bfi an int byte count.
            /// </summary>
            public ReadRequest(long bfh, int bfi) { this.bfh = bfh; this.bfi = bfi; }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public long bfh { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1)] public int bfi { get; }
        }

        /// <summary>Binary sends raw chunks; Compatible sends them as URI-safe base64 text.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class DownloadType : Union
        {
            /// <summary>
            /// Integer tags of the two cases, used by TransferRequest's equality, hash and order.
            /// </summary>
            public static class Tags { public const int Binary = 0, Compatible = 1; }
            private DownloadType(int tag) : base(tag) { }
            /// <summary>
            /// Each case is a single shared instance, so comparing by reference or by Tag gives the
            /// same answer.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static DownloadType Binary { get; } = new(Tags.Binary);
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static DownloadType Compatible { get; } = new(Tags.Compatible);
        }

        /// <summary>
        /// A single-case union: SetLength, carrying a path (Item1) and a length (Item2); the
        /// constructor always passes tag 0.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class PeerPathOperations : Union
        {
            private PeerPathOperations(string path, long length) : base(0) { Item1 = path; Item2 = length; }
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static PeerPathOperations NewSetLength(string path, long length) => new(path, length);
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public string Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public long Item2 { get; }
        }

        /// <summary>The calls one device makes on another; CoreState reads the fields by reflection to serve them.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class IPeerAPI
        {
            /// <summary>
            /// A record of functions, one per remote call, each giving an async answer.
            /// </summary>
            public IPeerAPI(FSharpFunc<PeerPathOperations, FSharpAsync<bool>> bet, FSharpFunc<Unit, FSharpAsync<string>> Name,
                FSharpFunc<string, FSharpAsync<Tuple<bool, bool>>> EntryMaybeExists, FSharpFunc<string, FSharpAsync<EntryMetadata>> GetFileMetadata,
                FSharpFunc<string, FSharpAsync<Tuple<string, EntryMetadata>[]>> EnumerateEntries, FSharpFunc<Tuple<string, string>, FSharpAsync<bool>> MoveFile,
                FSharpFunc<string, FSharpAsync<bool>> CreateFile)
            {
                this.bet = bet; this.Name = Name; this.EntryMaybeExists = EntryMaybeExists; this.GetFileMetadata = GetFileMetadata;
                this.EnumerateEntries = EnumerateEntries; this.MoveFile = MoveFile; this.CreateFile = CreateFile;
            }
            /// <summary>Sets the length of a file of the peer's.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpFunc<PeerPathOperations, FSharpAsync<bool>> bet { get; }
            /// <summary>The device's name.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpFunc<Unit, FSharpAsync<string>> Name { get; }
            /// <summary>The rest are the IFileSystem calls over the folders the device shares with the caller.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpFunc<string, FSharpAsync<Tuple<bool, bool>>> EntryMaybeExists { get; }
            [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpFunc<string, FSharpAsync<EntryMetadata>> GetFileMetadata { get; }
            /// <summary>
            /// Gives an array of pairs, each a string and that entry's metadata.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpFunc<string, FSharpAsync<Tuple<string, EntryMetadata>[]>> EnumerateEntries { get; }
            [CompilationMapping(SourceConstructFlags.Field, 5)] public FSharpFunc<Tuple<string, string>, FSharpAsync<bool>> MoveFile { get; }
            [CompilationMapping(SourceConstructFlags.Field, 6)] public FSharpFunc<string, FSharpAsync<bool>> CreateFile { get; }
        }

        /// <summary>
        /// Host-provided services the core calls instead of touching the platform itself.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class Dependencies
        {
            public Dependencies(StringStorage localStorage, FSharpFunc<Unit, string> generateName, FSharpFunc<Notification, Unit> notify,
                FSharpFunc<string, FSharpOption<FileQuickie.Dependencies.IFileSystem>> fileSystemFor, FSharpFunc<string, Unit> log, DeviceType deviceType, string platform)
            {
                LocalStorage = localStorage; GenerateName = generateName; Notify = notify; FileSystemFor = fileSystemFor; Log = log; DeviceType = deviceType; Platform = platform;
            }
            [CompilationMapping(SourceConstructFlags.Field, 0)] public StringStorage LocalStorage { get; }
            /// <summary>
            /// Makes a device name when none is known.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpFunc<Unit, string> GenerateName { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpFunc<Notification, Unit> Notify { get; }
            /// <summary>The file system that serves a local folder, if any can.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpFunc<string, FSharpOption<FileQuickie.Dependencies.IFileSystem>> FileSystemFor { get; }
            /// <summary>
            /// Takes a line of text to log.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpFunc<string, Unit> Log { get; }
            /// <summary>
            /// Which kind of device and which platform string this core runs on, as given by the
            /// host.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 5)] public DeviceType DeviceType { get; }
            [CompilationMapping(SourceConstructFlags.Field, 6)] public string Platform { get; }
        }

        /// <summary>Settings by name; load gives null for a name never saved.</summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class StringStorage
        {
            public StringStorage(FSharpFunc<string, string> load, FSharpFunc<string, FSharpFunc<string, Unit>> save, FSharpFunc<Unit, Unit> clear)
            {
                this.load = load; this.save = save; Clear = clear;
            }
            /// <summary>
            /// save is curried: save key value; load gives null for a key never saved.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpFunc<string, string> load { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpFunc<string, FSharpFunc<string, Unit>> save { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpFunc<Unit, Unit> Clear { get; }

            /// <summary>The device's key, made and kept on first use.</summary>
            public byte[] CreateOrGetPrivateKey()
            {
                // The key is kept under "PrivateKey" as URI-safe base64.
                var stored = Security.FromURIBase64(load.Invoke("PrivateKey"));
                // A stored key is reused only if it decodes to exactly 32 bytes; anything else
                // falls through and is replaced by a new key.
                if (stored != null && stored.Value.Length == 32) return stored.Value;
                // Draws 32 bytes from the cryptographic random number generator.
                var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
                // The new key is saved before it is returned, so the next call finds and reuses it
                // instead of making another.
                FSharpFunc<string, string>.InvokeFast(save, "PrivateKey", Security.ToURIBase64(key));
                return key;
            }

            /// <summary>The local folders this device shares, by share id (saved as JSON under "MappedPaths").</summary>
            public FSharpMap<Guid, string> GetMappedPaths()
            {
                var json = load.Invoke("MappedPaths");
                // Null or empty text gives an empty map; otherwise the JSON is decoded with
                // Thoth's Auto decoder and the extra coders in Config.extra, and Thoth's unsafe
                // decode throws on text it cannot decode instead of giving an empty map.
                return string.IsNullOrEmpty(json) ? MapModule.Empty<Guid, string>()
                    : Thoth.Json.Net.Decode.Auto.unsafeFromString<FSharpMap<Guid, string>>(json, null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra));
            }
        }

        /// <summary>Settings kept as one JSON object in the file at path, read back on the next start.</summary>
        public static StringStorage createFileStringStorage(string path)
        {
            // The file is read once, here; a missing file starts an empty set, and later changes
            // to the file from outside are not seen.
            var values = System.IO.File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(System.IO.File.ReadAllText(path))
                : new System.Collections.Generic.Dictionary<string, string>();
            // Rewrites the whole file from the dictionary, under the same lock that guards reads
            // and writes of values.
            void write() { lock (values) System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(values)); }
            // Each save and each clear updates the dictionary and then rewrites the file, so every
            // change reaches disk; a clear leaves the file holding an empty JSON object.
            return new StringStorage(
                FuncConvert.FromFunc<string, string>(key => { lock (values) return values.GetValueOrDefault(key); }),
                FuncConvert.FromFunc<string, string, Unit>((key, value) => { lock (values) values[key] = value; write(); return null; }),
                FuncConvert.FromFunc<Unit, Unit>(_ => { lock (values) values.Clear(); write(); return null; }));
        }

        /// <summary>
        /// A running core: its current model, a way to send it messages, and a stream of changes.
        /// </summary>
        public interface ICoreClient<TModel, TMsg> : IDisposable
        {
            TModel Model { get; }
            /// <summary>
            /// Sends one message to the core.
            /// </summary>
            void Dispatch(TMsg msg);
            /// <summary>(old model, new model, the message between them), for each message applied.</summary>
            IObservable<Tuple<TModel, TModel, TMsg>> Events { get; }
        }

        public partial class NetworkStream
        {
            /// <summary>A stream of size bytes over dc, the channel the transfer was asked for on.</summary>
            public NetworkStream(TransferRequest transferRequest, Peer peer, WebRTC.RTCDataChannelBase dc, long size)
            {
                // size is the total number of bytes the stream covers.
                this.transferRequest = transferRequest; this.peer = peer; this.dc = dc; this.size = size;
                onStrMessageEvent = new FSharpEvent<string>();
                onBinMessageEvent = new FSharpEvent<byte[]>();
                events = new FSharpEvent<NetworkEvent>().Publish;
                // Replaces the channel's OnMessage handler with a router bound to this stream, so
                // any handler set on dc earlier no longer receives messages.
                dc.OnMessage = new MessageRouter(this);
            }

            /// <summary>
            /// Wraps a callback-style wait into a Task: the continuation object holds the target
            /// buffer, offset, start position and byte count, the same values bdp takes first, and
            /// StartAsTask runs it with default options and no cancellation token.
            /// </summary>
            System.Threading.Tasks.Task readRemote(int offset, byte[] buffer, long readPosition, int readLength) =>
                FSharpAsync.StartAsTask(FSharpAsync.FromContinuations(new acn { @this = this, buffer = buffer, offset = offset, lockedPosition = readPosition, count = readLength }), null, null);

            /// <summary>
            /// Moves the stream's position to readEnd and reports the range's length as done; e.g.
            /// positions 100 to 164 report 64 bytes.
            /// </summary>
            System.Threading.Tasks.Task<int> readAsync(long readPosition, long readEnd)
            {
                position = readEnd;
                return System.Threading.Tasks.Task.FromResult((int)(readEnd - readPosition));
            }
        }

        /// <summary>
        /// Copies one chunk of a range read (an 8-byte little-endian file position, then the bytes) to its place in buffer;
        /// once count bytes have arrived, removes the handler and reports success.
        /// </summary>
        internal static void bdp<T>(int offset, byte[] buffer, long lockedPosition, int count, FSharpFunc<Unit, Unit> success, FSharpRef<int> totalDownloaded,
            FSharpFunc<Unit, Unit> removeHandler, T sender, byte[] bytes)
        {
            // A chunk shorter than its 8-byte position header is ignored.
            if (bytes.Length < 8) return;
            // The chunk's file position minus the read's start gives where it lands; e.g. with
            // lockedPosition 1000 and count 300, a chunk marked 1200 lands 200 bytes in.
            var at = BitConverter.ToInt64(bytes, 0) - lockedPosition;
            // Chunks starting before the read or at or past its end belong to another range and
            // are ignored.
            if (at < 0 || at >= count) return;
            // Trims a chunk that runs past the range: in the example, 150 data bytes at 200 are
            // cut to min(150, 300 - 200) = 100.
            var length = (int)Math.Min(bytes.Length - 8, count - at);
            Array.Copy(bytes, 8, buffer, offset + at, length);
            // totalDownloaded is shared by every chunk call of one read, so it sums the bytes
            // copied so far across chunks.
            totalDownloaded.contents += length;
            // Only once count bytes have been copied does the read finish.
            if (totalDownloaded.contents < count) return;
            // The handler is removed before success runs, so no later chunk reaches this read.
            removeHandler.Invoke(null);
            success.Invoke(null);
        }

        /// <summary>
        /// Helpers that turn an event into an async wait.
        /// </summary>
        public static class Event
        {
            /// <summary>The first value of evt that choose keeps; after timeoutMs (-1: never) onTimeout runs and the wait fails.</summary>
            public static FSharpAsync<U> waitWithTimeout<T, U>(FSharpFunc<T, FSharpOption<U>> choose, int timeoutMs, IEvent<FSharpHandler<T>, T> evt, FSharpFunc<Unit, Unit> onTimeout) =>
                ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<U>>(_ =>
                {
                    // RunContinuationsAsynchronously keeps the awaiting code from running inside
                    // the event's handler call.
                    var found = new System.Threading.Tasks.TaskCompletionSource<U>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    // Declared before it is assigned so the lambda can refer to itself and remove
                    // itself.
                    FSharpHandler<T> handler = null;
                    handler = new FSharpHandler<T>((o, v) =>
                    {
                        // Values that choose maps to None are skipped, and the wait goes on.
                        var chosen = choose.Invoke(v);
                        // TrySetResult succeeds only for the first kept value, so the handler is
                        // removed once and later values are ignored.
                        if (chosen != null && found.TrySetResult(chosen.Value)) evt.RemoveHandler(handler);
                    });
                    // Subscribing inside Delay means each run of the returned async adds its own
                    // handler and starts its own timer.
                    evt.AddHandler(handler);
                    // A negative timeout never starts a timer, so the wait ends only when a value
                    // is kept.
                    if (timeoutMs >= 0)
                        System.Threading.Tasks.Task.Delay(timeoutMs).ContinueWith(t =>
                        {
                            // The handler is removed when the timer fires, whether or not a value
                            // arrived first.
                            evt.RemoveHandler(handler);
                            // onTimeout runs only if no value has been kept yet; the wait then
                            // fails with TimeoutException.
                            if (!found.Task.IsCompleted) { onTimeout.Invoke(null); found.TrySetException(new TimeoutException()); }
                        });
                    // The returned async finishes with the kept value or fails with the timeout.
                    return FSharpAsync.AwaitTask(found.Task);
                }));
        }

        public partial class UploadProgress
        {
            /// <summary>
            /// Progress while packing: a percentage and the file being added.
            /// </summary>
            public sealed class Zipping(double percent, string currentFile) : UploadProgress
            {
                public double Percent => percent;
                public string CurrentFile => currentFile;
            }
            /// <summary>
            /// Progress while sending: a percentage and the rate as a long.
            /// </summary>
            public sealed class Uploading(double percent, long bps) : UploadProgress
            {
                public double Percent => percent;
                public long Bps => bps;
            }

            /// <summary>
            /// Two Zipping values compare by percent, then ordinally by file name; any other pair
            /// is cast to Uploading and compared by percent, then Bps, so a mixed pair throws
            /// InvalidCastException; e.g. Uploading(50, 1000) against Uploading(50, 2000) ties on
            /// percent and gives -1 on Bps; comp is not used.
            /// </summary>
            static int CompareUploadProgress(UploadProgress a, UploadProgress b, IComparer comp) =>
                a is Zipping za && b is Zipping zb
                    ? (za.Percent.CompareTo(zb.Percent) is var c and not 0 ? c : string.CompareOrdinal(za.CurrentFile, zb.CurrentFile))
                    : (((Uploading)a).Percent.CompareTo(((Uploading)b).Percent) is var d and not 0 ? d : ((Uploading)a).Bps.CompareTo(((Uploading)b).Bps));
            /// <summary>
            /// Reorders the arguments and forwards the first comparer.
            /// </summary>
            static int CompareUploadProgress(IComparer comp, UploadProgress a, UploadProgress b, IComparer x) => CompareUploadProgress(a, b, comp);

            /// <summary>
            /// Tags are checked first, so the comparison only ever sees two values of the same
            /// case.
            /// </summary>
            public bool Equals(UploadProgress other) => other is not null && Tag == other.Tag && CompareUploadProgress(this, other, null) == 0;
            public override bool Equals(object obj) => Equals(obj as UploadProgress);
            public bool Equals(object obj, IEqualityComparer comp) => Equals(obj as UploadProgress);
            /// <summary>
            /// Hashes a case number (0 or 1) with the same fields that equality compares, so equal
            /// values hash alike.
            /// </summary>
            public override int GetHashCode() => this is Zipping z ? HashCode.Combine(0, z.Percent, z.CurrentFile) : HashCode.Combine(1, ((Uploading)this).Percent, ((Uploading)this).Bps);
            public int GetHashCode(IEqualityComparer comp) => GetHashCode();
        }

        [Serializable] public sealed class NetworkEvent { }

        [Serializable] public sealed class RTCConfigMsg { }

        [Serializable] public sealed class Notification { }
    }
}
