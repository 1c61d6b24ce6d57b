/*
 * Data types for setting up peer connections: a peer id, a WebRTC session description (an offer or
 * an answer with its SDP text), and the two message unions that pass through the bridge. Records
 * hold read-only fields that are set once in the constructor. Each union stores its case number in
 * the Tag it inherits from Union and has one IsX test per case. It builds cases through static
 * NewX factories, or through one shared instance for a case without fields, and keeps each case's
 * fields on a nested sealed subclass. The CompilationMapping attributes mark records, unions,
 * cases and field positions, so F# reflection and F#-aware serializers treat these as F# types.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Shared.Client;
using Shared.RTC;

namespace Shared.Client
{
    /// <summary>
    /// Identifies a peer by its Id string alone. Two instances with the same Id are equal and hash
    /// alike, so a PeerId can serve as a dictionary or set key.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class PeerId : IEquatable<PeerId>
    {
        public PeerId(string id) { Id = id; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string Id { get; }
        /// <summary>
        /// The null test compares references, since PeerId defines no == operator. Two PeerIds
        /// whose Id is null count as equal, because null == null holds for strings.
        /// </summary>
        public bool Equals(PeerId other) => other != null && Id == other.Id;
        public override bool Equals(object obj) => Equals(obj as PeerId);
        /// <summary>
        /// A null Id hashes to 0, which keeps hashing consistent with the equality above, where two
        /// null Ids are equal.
        /// </summary>
        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
        /// <summary>
        /// Returns the raw Id with nothing added, so a PeerId written into text shows only the id.
        /// </summary>
        public override string ToString() => Id;
    }
}

namespace Shared.RTC
{
    /// <summary>
    /// Says whether a session description is an offer or an answer. The constructor is private, so
    /// Offer and Answer are the only two instances, and a reference comparison, IsOffer or IsAnswer
    /// can each tell them apart.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCSdpType : Union
    {
        /// <summary>
        /// Case numbers stored in Tag; a switch on Tag uses these constants.
        /// </summary>
        public static class Tags { public const int Offer = 0, Answer = 1; }
        private RTCSdpType(int tag) : base(tag) { }
        public bool IsOffer => Tag == Tags.Offer;
        public bool IsAnswer => Tag == Tags.Answer;
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static RTCSdpType Offer { get; } = new(Tags.Offer);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static RTCSdpType Answer { get; } = new(Tags.Answer);
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RTCSessionDescription
    {
        /// <summary>
        /// Pairs the kind of description with its SDP text; this constructor checks neither for
        /// null.
        /// </summary>
        public RTCSessionDescription(RTCSdpType type, string sdp) { Type = type; SDP = sdp; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public RTCSdpType Type { get; }
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string SDP { get; }
    }
}

namespace Shared.BridgeMessages
{
    /// <summary>What the bridge hands the client: the server's word, or the client's own word for the server.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public class ClientBridgeMsg : Union
    {
        public static class Tags
        {
            /// <summary>
            /// One constant per case, in the same order as the UnionCase numbers on the factories
            /// below, running from 0 to 12.
            /// </summary>
            public const int ReceivedDescription = 0, NewPeer = 1, SendKeyPair = 2, BeginConnectToDevice = 3, SendSignedMessage = 4, InitialPeers = 5,
                PeerDisconnected = 6, SendCandidate = 7, SendDescription = 8, BridgeConnected = 9, LocalGroupsResponse = 10, EncryptLocalGroup = 11, ReceivedCandidate = 12;
        }
        /// <summary>
        /// The constructor is private, so the only ClientBridgeMsg objects are the nested case
        /// classes below and the shared SendKeyPair instance. Outside code creates messages only
        /// through the NewX factories.
        /// </summary>
        private ClientBridgeMsg(int tag) : base(tag) { }
        public bool IsReceivedDescription => Tag == Tags.ReceivedDescription;
        public bool IsNewPeer => Tag == Tags.NewPeer;
        public bool IsSendKeyPair => Tag == Tags.SendKeyPair;
        public bool IsBeginConnectToDevice => Tag == Tags.BeginConnectToDevice;
        public bool IsSendSignedMessage => Tag == Tags.SendSignedMessage;
        public bool IsInitialPeers => Tag == Tags.InitialPeers;
        public bool IsPeerDisconnected => Tag == Tags.PeerDisconnected;
        public bool IsSendCandidate => Tag == Tags.SendCandidate;
        public bool IsSendDescription => Tag == Tags.SendDescription;
        public bool IsBridgeConnected => Tag == Tags.BridgeConnected;
        public bool IsLocalGroupsResponse => Tag == Tags.LocalGroupsResponse;
        public bool IsEncryptLocalGroup => Tag == Tags.EncryptLocalGroup;
        public bool IsReceivedCandidate => Tag == Tags.ReceivedCandidate;

        /// <summary>
        /// Each factory returns its case's nested subclass, typed as the base class. To read the
        /// fields, test IsX or the subclass type, then read Item1, Item2 or Item from the subclass.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static ClientBridgeMsg NewReceivedDescription(PeerId item1, RTCSessionDescription item2) => new ReceivedDescription(item1, item2);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static ClientBridgeMsg NewNewPeer(FSharpSet<Guid> item1, PeerId item2) => new NewPeer(item1, item2);
        /// <summary>
        /// SendKeyPair has no fields, so it is one shared instance of the base class with no
        /// subclass of its own. Check it with IsSendKeyPair, because a type test cannot find it.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static ClientBridgeMsg SendKeyPair { get; } = new(Tags.SendKeyPair);
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static ClientBridgeMsg NewBeginConnectToDevice(Guid item) => new BeginConnectToDevice(item);
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static ClientBridgeMsg NewSendSignedMessage(string item) => new SendSignedMessage(item);
        /// <summary>
        /// Item is an F# list of pairs, each pairing a set of Guids with a PeerId: the same two
        /// values that a single NewPeer message carries.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)] public static ClientBridgeMsg NewInitialPeers(FSharpList<Tuple<FSharpSet<Guid>, PeerId>> item) => new InitialPeers(item);
        [CompilationMapping(SourceConstructFlags.UnionCase, 6)] public static ClientBridgeMsg NewPeerDisconnected(PeerId item) => new PeerDisconnected(item);
        [CompilationMapping(SourceConstructFlags.UnionCase, 7)] public static ClientBridgeMsg NewSendCandidate(PeerId item1, string item2) => new SendCandidate(item1, item2);
        [CompilationMapping(SourceConstructFlags.UnionCase, 8)] public static ClientBridgeMsg NewSendDescription(PeerId item1, RTCSessionDescription item2) => new SendDescription(item1, item2);
        [CompilationMapping(SourceConstructFlags.UnionCase, 9)] public static ClientBridgeMsg NewBridgeConnected(BridgeConnectionState item) => new BridgeConnected(item);
        [CompilationMapping(SourceConstructFlags.UnionCase, 10)] public static ClientBridgeMsg NewLocalGroupsResponse(string publicKey, string encryptedGroupId) => new LocalGroupsResponse(publicKey, encryptedGroupId);
        [CompilationMapping(SourceConstructFlags.UnionCase, 11)] public static ClientBridgeMsg NewEncryptLocalGroup(string publicKey) => new EncryptLocalGroup(publicKey);
        [CompilationMapping(SourceConstructFlags.UnionCase, 12)] public static ClientBridgeMsg NewReceivedCandidate(PeerId item1, string item2) => new ReceivedCandidate(item1, item2);

        /// <summary>
        /// The two numbers in each Field attribute are the case number and the field's position
        /// within that case, so 0, 1 marks the second field of case 0.
        /// </summary>
        public sealed class ReceivedDescription : ClientBridgeMsg
        {
            internal ReceivedDescription(PeerId item1, RTCSessionDescription item2) : base(Tags.ReceivedDescription) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public RTCSessionDescription Item2 { get; }
        }
        public sealed class NewPeer : ClientBridgeMsg
        {
            internal NewPeer(FSharpSet<Guid> item1, PeerId item2) : base(Tags.NewPeer) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public FSharpSet<Guid> Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 1)] public PeerId Item2 { get; }
        }
        public sealed class BeginConnectToDevice : ClientBridgeMsg
        {
            internal BeginConnectToDevice(Guid item) : base(Tags.BeginConnectToDevice) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)] public Guid Item { get; }
        }
        public sealed class SendSignedMessage : ClientBridgeMsg
        {
            internal SendSignedMessage(string item) : base(Tags.SendSignedMessage) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 4, 0)] public string Item { get; }
        }
        /// <summary>
        /// Unlike NewPeer, this case carries many set-and-peer pairs at once, as one list in a
        /// single Item field.
        /// </summary>
        public sealed class InitialPeers : ClientBridgeMsg
        {
            internal InitialPeers(FSharpList<Tuple<FSharpSet<Guid>, PeerId>> item) : base(Tags.InitialPeers) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 5, 0)] public FSharpList<Tuple<FSharpSet<Guid>, PeerId>> Item { get; }
        }
        public sealed class PeerDisconnected : ClientBridgeMsg
        {
            internal PeerDisconnected(PeerId item) : base(Tags.PeerDisconnected) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 6, 0)] public PeerId Item { get; }
        }
        /// <summary>Item2 is the ICE candidate as JSON.</summary>
        public sealed class SendCandidate : ClientBridgeMsg
        {
            internal SendCandidate(PeerId item1, string item2) : base(Tags.SendCandidate) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 7, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 7, 1)] public string Item2 { get; }
        }
        public sealed class SendDescription : ClientBridgeMsg
        {
            internal SendDescription(PeerId item1, RTCSessionDescription item2) : base(Tags.SendDescription) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 8, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 8, 1)] public RTCSessionDescription Item2 { get; }
        }
        public sealed class BridgeConnected : ClientBridgeMsg
        {
            internal BridgeConnected(BridgeConnectionState item) : base(Tags.BridgeConnected) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 9, 0)] public BridgeConnectionState Item { get; }
        }
        /// <summary>
        /// Unlike every other case, these fields are named publicKey and encryptedGroupId rather
        /// than Item1 and Item2, and code that reads them must use those names.
        /// </summary>
        public sealed class LocalGroupsResponse : ClientBridgeMsg
        {
            internal LocalGroupsResponse(string publicKey, string encryptedGroupId) : base(Tags.LocalGroupsResponse) { this.publicKey = publicKey; this.encryptedGroupId = encryptedGroupId; }
            [CompilationMapping(SourceConstructFlags.Field, 10, 0)] public string publicKey { get; }
            [CompilationMapping(SourceConstructFlags.Field, 10, 1)] public string encryptedGroupId { get; }
        }
        public sealed class EncryptLocalGroup : ClientBridgeMsg
        {
            internal EncryptLocalGroup(string publicKey) : base(Tags.EncryptLocalGroup) { this.publicKey = publicKey; }
            [CompilationMapping(SourceConstructFlags.Field, 11, 0)] public string publicKey { get; }
        }
        /// <summary>A peer's ICE candidate (JSON, as in SendCandidate) relayed by the server; Item1 is the sender.</summary>
        public sealed class ReceivedCandidate : ClientBridgeMsg
        {
            internal ReceivedCandidate(PeerId item1, string item2) : base(Tags.ReceivedCandidate) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 12, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 12, 1)] public string Item2 { get; }
        }
    }

    /// <summary>What the client asks of the bridge.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public class ServerBridgeMsg : Union
    {
        /// <summary>
        /// Case numbers for ServerBridgeMsg start again at 0 and bear no relation to the
        /// ClientBridgeMsg numbers, so a Tag means nothing without knowing which union it came
        /// from.
        /// </summary>
        public static class Tags { public const int ConnectToDevice = 0, PeerConnected = 1, PassCandidate = 2, PassDescription = 3; }
        /// <summary>
        /// Private, so the four nested case classes are the only kinds of ServerBridgeMsg that can
        /// exist.
        /// </summary>
        private ServerBridgeMsg(int tag) : base(tag) { }
        public bool IsConnectToDevice => Tag == Tags.ConnectToDevice;
        public bool IsPeerConnected => Tag == Tags.PeerConnected;
        public bool IsPassCandidate => Tag == Tags.PassCandidate;
        public bool IsPassDescription => Tag == Tags.PassDescription;

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static ServerBridgeMsg NewConnectToDevice(FSharpOption<string> item1, Guid item2) => new ConnectToDevice(item1, item2);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static ServerBridgeMsg NewPeerConnected(string item) => new PeerConnected(item);
        /// <summary>
        /// Same field shape as SendCandidate and ReceivedCandidate: a PeerId together with a
        /// string.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static ServerBridgeMsg NewPassCandidate(PeerId item1, string item2) => new PassCandidate(item1, item2);
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static ServerBridgeMsg NewPassDescription(PeerId item1, RTCSessionDescription item2) => new PassDescription(item1, item2);

        public sealed class ConnectToDevice : ServerBridgeMsg
        {
            internal ConnectToDevice(FSharpOption<string> item1, Guid item2) : base(Tags.ConnectToDevice) { Item1 = item1; Item2 = item2; }
            /// <summary>
            /// An F# option of string. On the C# side, null stands for None, and Item1.Value reads
            /// the string when it is Some.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public FSharpOption<string> Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public Guid Item2 { get; }
        }
        public sealed class PeerConnected : ServerBridgeMsg
        {
            internal PeerConnected(string item) : base(Tags.PeerConnected) { Item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public string Item { get; }
        }
        public sealed class PassCandidate : ServerBridgeMsg
        {
            internal PassCandidate(PeerId item1, string item2) : base(Tags.PassCandidate) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 2, 1)] public string Item2 { get; }
        }
        public sealed class PassDescription : ServerBridgeMsg
        {
            /// <summary>
            /// Same two fields as SendDescription and ReceivedDescription: a PeerId and an
            /// RTCSessionDescription.
            /// </summary>
            internal PassDescription(PeerId item1, RTCSessionDescription item2) : base(Tags.PassDescription) { Item1 = item1; Item2 = item2; }
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)] public PeerId Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 3, 1)] public RTCSessionDescription Item2 { get; }
        }
    }
}
