/*
 * Keeps users, device ids, login tokens and shares in dictionaries that one lock guards, and signs
 * user-device pairs with an HMAC-SHA256 key drawn at random for each Store. Register and Login
 * both end in Issue, which adds a device and a new token. The share and device calls first look up
 * the token and throw UnauthorizedAccessException when it is unknown. Events and joined are
 * concurrent collections that stand outside that lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Shared;

namespace Server
{
    /// <summary>Everything the stand-in server knows, in memory.</summary>
    public sealed class Store
    {
        readonly object gate = new();
        readonly byte[] key = RandomNumberGenerator.GetBytes(32);
        readonly Dictionary<string, (Guid id, string password)> users = new();
        readonly Dictionary<Guid, Guid> deviceUser = new();
        readonly Dictionary<string, (Guid user, Guid device)> tokens = new();
        readonly Dictionary<Guid, (Guid owner, string name, EntryMetadata metadata, FSharpList<ShareMember> members)> shares = new();

        /// <summary>The event calls received, in order: (token, event).</summary>
        public ConcurrentQueue<Tuple<FSharpOption<string>, EventType>> Events { get; } = new();

        /// <summary>Bridge connections that joined their user's group, by connection id.</summary>
        internal readonly ConcurrentDictionary<string, (Guid user, Guid device)> joined = new();

        internal FSharpResult<TokenResult, FSharpList<RegisterError>> Register(RegisterModel m)
        {
            lock (gate)
            {
                if (users.ContainsKey(m.Username)) return FSharpResult<TokenResult, FSharpList<RegisterError>>.NewError(FSharpList<RegisterError>.Cons(RegisterError.UserExists, FSharpList<RegisterError>.Empty));
                var user = Guid.NewGuid();
                users[m.Username] = (user, m.Password);
                return FSharpResult<TokenResult, FSharpList<RegisterError>>.NewOk(Issue(user));
            }
        }

        internal FSharpResult<TokenResult, FSharpList<LoginError>> Login(LoginModel m)
        {
            lock (gate)
                return users.TryGetValue(m.Username, out var u) && u.password == m.Password
                    ? FSharpResult<TokenResult, FSharpList<LoginError>>.NewOk(Issue(u.id))
                    : FSharpResult<TokenResult, FSharpList<LoginError>>.NewError(FSharpList<LoginError>.Cons(LoginError.InvalidCredentials, FSharpList<LoginError>.Empty));
        }

        /// <summary>A new device of the user and a token for it; SharingWith holds the user's shares by id, their members by member id.</summary>
        TokenResult Issue(Guid user)
        {
            var device = Guid.NewGuid();
            var token = Security.ToURIBase64(RandomNumberGenerator.GetBytes(32));
            deviceUser[device] = user;
            tokens[token] = (user, device);
            var sharingWith = MapModule.OfSeq(shares.Where(s => s.Value.owner == user).Select(s =>
                Tuple.Create(s.Key, MapModule.OfSeq(s.Value.members.Select(m => Tuple.Create(m.Member.Id, m))))));
            return new TokenResult(token, sharingWith, device, true, 0L);
        }

        internal (Guid user, Guid device)? Session(string token)
        {
            lock (gate) return token != null && tokens.TryGetValue(token, out var s) ? s : null;
        }

        (Guid user, Guid device) Authorized(string token) => Session(token) ?? throw new UnauthorizedAccessException();

        /// <summary>A share of the token's user, with the user as its one member.</summary>
        internal Tuple<Guid, FSharpList<ShareMember>> CreateShare(string token, string name, EntryMetadata metadata)
        {
            var (user, _) = Authorized(token);
            var id = Guid.NewGuid();
            var members = FSharpList<ShareMember>.Cons(new ShareMember(new Member(user), 3L), FSharpList<ShareMember>.Empty);
            lock (gate) shares[id] = (user, name, metadata, members);
            return Tuple.Create(id, members);
        }

        /// <summary>Adds the member to a share of the token's user, or replaces the member of the same id.</summary>
        internal bool AddOrUpdateShareMember(string token, Guid shareId, ShareMember member)
        {
            var (user, _) = Authorized(token);
            lock (gate)
            {
                if (!shares.TryGetValue(shareId, out var share) || share.owner != user) return false;
                shares[shareId] = share with { members = FSharpList<ShareMember>.Cons(member, ListModule.Filter(FuncConvert.FromFunc<ShareMember, bool>(m => m.Member.Id != member.Member.Id), share.members)) };
                return true;
            }
        }

        internal FSharpMap<Guid, Device> Devices(string token)
        {
            var (user, _) = Authorized(token);
            lock (gate) return MapModule.OfSeq(deviceUser.Where(d => d.Value == user).Select(d => Tuple.Create(d.Key, new Device())));
        }

        string Mac(string statement) => Security.ToURIBase64(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(statement)));

        internal string Sign(Guid user, Guid device) => $"{user}.{device}.{Mac($"{user}.{device}")}";

        internal (Guid user, Guid device)? Verify(string signed)
        {
            var parts = (signed ?? "").Split('.');
            return parts.Length == 3 && Guid.TryParse(parts[0], out var user) && Guid.TryParse(parts[1], out var device)
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Mac($"{parts[0]}.{parts[1]}")), Encoding.UTF8.GetBytes(parts[2]))
                ? (user, device) : null;
        }
    }
}
