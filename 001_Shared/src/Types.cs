/*
 * Shared data types for login, sharing and events, plus a Base64 helper safe for URIs. Records are
 * sealed classes whose read-only fields are set in the constructor. Unions derive from Union,
 * which holds the case number in Tag and prints through F#'s %+A formatting. Cases without fields
 * are static instances on their union; cases with fields get factories, and nested subclasses when
 * the union has several cases. Security turns bytes into Base64 text that can sit in a URI and
 * back again, returning None for text it cannot read.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Shared
{
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RegisterModel
    {
        /// <summary>
        /// Holds the username and password exactly as given; nothing here checks or transforms
        /// them.
        /// </summary>
        public RegisterModel(string username, string password) { Username = username; Password = password; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string Username { get; }
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string Password { get; }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class LoginModel
    {
        /// <summary>
        /// Has the same fields as RegisterModel but is a distinct type, so a login and a
        /// registration cannot be passed in place of each other.
        /// </summary>
        public LoginModel(string username, string password) { Username = username; Password = password; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string Username { get; }
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string Password { get; }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class DeviceRegistration { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class BetaRegistrationModel { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Device { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class SharedWithMe { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class AdminUserDevices { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class AdminNewUser { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ContactUsModel { }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Member
    {
        public Member(Guid id) { Id = id; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public Guid Id { get; }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ShareMember
    {
        public ShareMember(Member member, long permissions) { Member = member; Permissions = permissions; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public Member Member { get; }
        /// <summary>Bit 1: the member may read the share; bit 2: write it.</summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)] public long Permissions { get; }
    }

    /// <summary>What a listing or a share says of an entry; Size is the file's length in bytes.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class EntryMetadata
    {
        public EntryMetadata(long size) { Size = size; }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public long Size { get; }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class TokenResult
    {
        /// <summary>
        /// SharingWith nests two maps keyed by Guid, with the inner map going to ShareMember. Both
        /// are immutable F# maps, and MyPermissions is a long like ShareMember.Permissions.
        /// </summary>
        public TokenResult(string token, FSharpMap<Guid, FSharpMap<Guid, ShareMember>> sharingWith, Guid deviceId, bool isEnabled, long myPermissions)
        {
            Token = token; SharingWith = sharingWith; DeviceId = deviceId; IsEnabled = isEnabled; MyPermissions = myPermissions;
        }
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string Token { get; }
        [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpMap<Guid, FSharpMap<Guid, ShareMember>> SharingWith { get; }
        [CompilationMapping(SourceConstructFlags.Field, 2)] public Guid DeviceId { get; }
        [CompilationMapping(SourceConstructFlags.Field, 3)] public bool IsEnabled { get; }
        [CompilationMapping(SourceConstructFlags.Field, 4)] public long MyPermissions { get; }
    }

    /// <summary>Base of the unions below: the case number, compared by value.</summary>
    [Serializable]
    public abstract class Union : IStructuralEquatable
    {
        /// <summary>
        /// Tag is set once by each case's constructor and never changes afterwards.
        /// </summary>
        protected Union(int tag) { Tag = tag; }
        public int Tag { get; }
        /// <summary>
        /// Both structural members ignore the comparer passed in and defer to the object's own
        /// Equals and GetHashCode.
        /// </summary>
        public bool Equals(object other, IEqualityComparer comparer) => Equals(other);
        public int GetHashCode(IEqualityComparer comparer) => GetHashCode();
        /// <summary>
        /// Formats with F#'s "%+A" pattern, which prints the case name and its fields, so a logged
        /// union shows its case and its values.
        /// </summary>
        public override string ToString() => ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<object, string>, Unit, string, string, object>("%+A")).Invoke(this);
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RegisterError : Union
    {
        public static class Tags { public const int UserExists = 0; }
        /// <summary>
        /// With only one case, the private constructor sets Tag to 0 directly, and UserExists is
        /// the sole instance.
        /// </summary>
        private RegisterError() : base(0) { }
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static RegisterError UserExists { get; } = new();
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class LoginError : Union
    {
        public static class Tags { public const int InvalidCredentials = 0; }
        private LoginError() : base(0) { }
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static LoginError InvalidCredentials { get; } = new();
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class DeviceType : Union
    {
        public static class Tags { public const int Windows = 0, MacOS = 1, Linux = 2, IOS = 3, Unknown = 4; }
        /// <summary>
        /// Private, so the five static properties are the only DeviceType values, and two equal
        /// device types are the same object.
        /// </summary>
        private DeviceType(int tag) : base(tag) { }
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static DeviceType Windows { get; } = new(Tags.Windows);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static DeviceType MacOS { get; } = new(Tags.MacOS);
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static DeviceType Linux { get; } = new(Tags.Linux);
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static DeviceType IOS { get; } = new(Tags.IOS);
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static DeviceType Unknown { get; } = new(Tags.Unknown);
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class BridgeConnectionState : Union
    {
        public static class Tags { public const int InitialState = 0, InGroup = 1; }
        private BridgeConnectionState(int tag) : base(tag) { }
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static BridgeConnectionState InitialState { get; } = new(Tags.InitialState);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static BridgeConnectionState InGroup { get; } = new(Tags.InGroup);
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class StreamRequestType : Union
    {
        /// <summary>
        /// The single case, TotalTransfered, has fields but no nested class. The union itself holds
        /// written (Item1), read (Item2) and the elapsed time (Item3), in the order of the
        /// factory's parameters.
        /// </summary>
        private StreamRequestType(long written, long read, TimeSpan elapsed) : base(0) { Item1 = written; Item2 = read; Item3 = elapsed; }
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static StreamRequestType NewTotalTransfered(long written, long read, TimeSpan elapsed) => new(written, read, elapsed);
        [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public long Item1 { get; }
        [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public long Item2 { get; }
        [CompilationMapping(SourceConstructFlags.Field, 0, 2)] public TimeSpan Item3 { get; }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    public class EventType : Union
    {
        public static class Tags { public const int Error = 0, StreamRequested = 1; }
        private EventType(int tag) : base(tag) { }
        public bool IsError => Tag == Tags.Error;
        public bool IsStreamRequested => Tag == Tags.StreamRequested;
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        /// <summary>An exception never thrown has no stack trace: it is sent as empty.</summary>
        public static EventType NewError(string message, string stackTrace) => new Error(message, stackTrace ?? "");
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static EventType NewStreamRequested(Guid requestId, string peerId, string mimeType, StreamRequestType kind) => new StreamRequested(requestId, peerId, mimeType, kind);

        public sealed class Error : EventType
        {
            /// <summary>
            /// Item1 is the message and Item2 the stack trace; when the error is built through
            /// NewError, a null stack trace has already become empty.
            /// </summary>
            internal Error(string message, string stackTrace) : base(Tags.Error) { Item1 = message; Item2 = stackTrace; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public string Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public string Item2 { get; }
        }
        public sealed class StreamRequested : EventType
        {
            /// <summary>
            /// The fields keep the factory's parameter order: Item1 is the request id, Item2 the
            /// peer id as a plain string rather than a PeerId, Item3 the MIME type, and Item4 the
            /// kind of request.
            /// </summary>
            internal StreamRequested(Guid requestId, string peerId, string mimeType, StreamRequestType kind) : base(Tags.StreamRequested)
            { Item1 = requestId; Item2 = peerId; Item3 = mimeType; Item4 = kind; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public Guid Item1 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 1)] public string Item2 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 2)] public string Item3 { get; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 3)] public StreamRequestType Item4 { get; }
        }
    }

    /// <summary>Base64 with the URI-safe alphabet ('-' and '_') and no padding.</summary>
    public static class Security
    {
        /// <summary>
        /// Example: the bytes FB FF give the standard "+/8="; trimming the '=' and swapping '+' and
        /// '/' yields "-_8".
        /// </summary>
        public static string ToURIBase64(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Returns None (null) when the text is null, has a length no Base64 text can have, or
        /// contains any character other than ASCII letters, digits, '-' and '_'. Otherwise it
        /// returns Some of the decoded bytes.
        /// </summary>
        public static FSharpOption<byte[]> FromURIBase64(string text)
        {
            if (text == null) return null;
            // Trailing '=' are dropped first, so padded text, unpadded text and text with extra
            // trailing '=' all decode the same way.
            var s = text.TrimEnd('=');
            // After trimming, a length of 4k+1 leaves a lone character worth only six bits, which
            // no byte sequence encodes to.
            if (s.Length % 4 == 1) return null;
            // Only the URI alphabet passes this check, so text in the standard alphabet with '+'
            // or '/', or with an '=' anywhere but the end, is refused.
            foreach (var c in s)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return null;
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored up to a multiple of four. For example, "-_8" has length 3, so (4
            // - 3) % 4 = 1 '=' is added, and "+/8=" decodes to FB FF. An empty string gets no
            // padding and yields an empty array.
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}
