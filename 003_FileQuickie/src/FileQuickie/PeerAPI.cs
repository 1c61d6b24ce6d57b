/*
 * Serves and makes the calls two devices exchange about shared folders. pathMapper turns a peer's
 * "/folder/…" path into the VFS path of the matching share and the peer's permission bits there,
 * and buildApi checks those bits before the VFS call it answers with. remoteApi is the calling
 * side: each call becomes a Request on the main data channel, and its answer comes back through a
 * callback registered with the core. PeerFileSystem presents a peer's calls (peer.bfb) as an
 * IFileSystem and opens a separate data channel for each file it opens.
 */
using System;
using System.IO;
using System.Linq;
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Shared.Client;
using Thoth.Json.Net;
using WebRTC;
using static FileQuickie.CoreTypes;
using static FileQuickie.CoreState;
using IAsyncEnumerable = FSharp.Control.IAsyncEnumerable<System.Tuple<string, Shared.EntryMetadata>>;

namespace FileQuickie
{
    /// <summary>
    /// The calls devices make on each other. A peer sees the folders this device shares as "/{folder name}/…";
    /// in the VFS each is mounted at "/{its id}" (see CoreState.mountMappedPath).
    /// </summary>
    public static class PeerAPI
    {
        static readonly FSharpAsyncBuilder async = ExtraTopLevelOperators.DefaultAsyncBuilder;

        /// <summary>
        /// The shared folder a peer's path falls in: (its id, the peer's permissions there: bit 1 read, bit 2 write,
        /// the path in the VFS); None outside every shared folder.
        /// </summary>
        public static FSharpOption<Tuple<Guid, long, string>> pathMapper(Peer peer, CoreModel model, string requestedPath)
        {
            // Splits into at most two parts: "/Photos/x/a.jpg" gives ["Photos", "x/a.jpg"], and
            // "/Photos" gives ["Photos"].
            var parts = requestedPath.TrimStart('/').Split('/', 2);
            // A share is named by the last folder of its local path, ignoring a trailing '/', and
            // the first matching share wins. Example: a share id mapped to ".../Photos/" plus the
            // path above give "/{id}/x/a.jpg".
            foreach (var mapped in model.MappedPaths)
                if (Path.GetFileName(mapped.Value.TrimEnd('/')) == parts[0])
                    return Tuple.Create(mapped.Key, permissions(peer, model, mapped.Key), "/" + mapped.Key + (parts.Length > 1 ? "/" + parts[1] : ""));
            return null;
        }

        /// <summary>What the share's members of the peer's groups may do, together.</summary>
        static long permissions(Peer peer, CoreModel model, Guid id)
        {
            // No login token, or no member list for the share, means no rights.
            var members = model.LoginToken == null ? null : model.LoginToken.Value.SharingWith.TryFind(id);
            // ORs the permissions of every member whose key is one of the peer's groups: one group
            // with read (1) and another with write (2) give 3.
            return members == null ? 0L : members.Value.Where(m => peer.Groups.Contains(m.Key)).Aggregate(0L, (p, m) => p | m.Value.Permissions);
        }

        /// <summary>This device's answers to peer's calls, over the model the client holds when each call comes.</summary>
        public static IPeerAPI buildApi<a>(Peer peer, ICoreClient<CoreModel, CoreMsg> client, FSharpFunc<a, Unit> dispatch)
        {
            // Throws UnauthorizedAccessException unless the path is inside a share and every
            // requested bit is granted.
            Tuple<Guid, long, string> allowed(string path, long permission)
            {
                var mapped = pathMapper(peer, client.Model, path);
                return mapped != null && (mapped.Value.Item2 & permission) == permission ? mapped.Value : throw new UnauthorizedAccessException(path);
            }
            // Delay defers f until the async runs, so an exception from allowed fails that call's
            // async instead of escaping to the caller.
            FSharpFunc<T, FSharpAsync<U>> call<T, U>(Func<T, FSharpAsync<U>> f) => FuncConvert.FromFunc<T, FSharpAsync<U>>(x => async.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<U>>(_ => f(x))));
            // The VFS is read once, here, while shares and permissions are read from client.Model
            // on every call.
            var vfs = client.Model.VFS;
            // Handlers follow the order remoteApi names them: "bet" (sets a file's length, needs
            // write, false when denied), Name, EntryMaybeExists (the root is always a folder;
            // denied or unmapped paths read as missing), GetFileMetadata, EnumerateEntries,
            // MoveFile (write on both paths) and CreateFile (write).
            return new IPeerAPI(
                call<PeerPathOperations, bool>(op => pathMapper(peer, client.Model, op.Item1) is var m && m != null && (m.Value.Item2 & 2L) == 2L
                    ? bind(vfs.OpenFile(m.Value.Item3), s => bind(s.SetLengthAsync(op.Item2), _ => { s.Close(); return async.Return(true); }))
                    : async.Return(false)),
                call<Unit, string>(_ => async.Return(client.Model.Name)),
                call<string, Tuple<bool, bool>>(path => path.Trim('/') == "" ? async.Return(Tuple.Create(true, false))
                    : pathMapper(peer, client.Model, path) is var m && m != null && (m.Value.Item2 & 1L) == 1L ? vfs.EntryMaybeExists(m.Value.Item3) : async.Return(Tuple.Create(false, false))),
                call<string, EntryMetadata>(path => vfs.GetFileMetadata(allowed(path, 1L).Item3)),
                call<string, Tuple<string, EntryMetadata>[]>(path =>
                {
                    // The root lists one size-0 folder for each share the peer may read, named the
                    // same way pathMapper matches it.
                    if (path.Trim('/') == "")
                        return async.Return(client.Model.MappedPaths.Where(kv => (permissions(peer, client.Model, kv.Key) & 1L) == 1L)
                            .Select(kv => Tuple.Create("/" + Path.GetFileName(kv.Value.TrimEnd('/')), new EntryMetadata(0L))).ToArray());
                    var mount = allowed(path, 1L).Item3;
                    // folder is the share name the peer used, and root is the share id, the first
                    // segment of the VFS path.
                    var folder = "/" + path.TrimStart('/').Split('/')[0];
                    var root = mount.Split('/')[1];
                    // The whole listing is collected, then "/{id}" at the start of each VFS path
                    // is swapped for the share name: "/{id}/x/f" becomes "/Photos/x/f".
                    return bind(AsyncSeq.toArrayAsync(vfs.EnumerateEntries(mount, null, null, null, null, null)), entries =>
                        async.Return(entries.Select(e => Tuple.Create(folder + e.Item1.Substring(root.Length + 1), e.Item2)).ToArray()));
                }),
                call<Tuple<string, string>, bool>(move => bind(vfs.MoveFile(allowed(move.Item1, 2L).Item3, allowed(move.Item2, 2L).Item3), _ => async.Return(true))),
                call<string, bool>(path => vfs.CreateFile(allowed(path, 2L).Item3)));
        }

        /// <summary>The peer's calls, each sent on its main channel and answered through a callback (AddCallBack).</summary>
        internal static IPeerAPI remoteApi(PeerId peerId, RTCDataChannelBase main)
        {
            // Each call gets a fresh id and registers its success and error continuations under
            // that id with AddCallBack before sending the Request. The argument crosses as JSON
            // with Config.extra, and the answer is cast to U.
            FSharpFunc<T, FSharpAsync<U>> call<T, U>(string name) => FuncConvert.FromFunc<T, FSharpAsync<U>>(arg =>
                FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<U, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(k =>
                {
                    var id = Guid.NewGuid();
                    Startup.CoreState.client.Dispatch(CoreMsg.NewAddCallBack(id, typeof(U),
                        FuncConvert.FromAction<object>(v => k.Item1.Invoke((U)v)), k.Item2));
                    main.SendPeerMsg(Startup.CoreState.state.Keys.Private,
                        WebRTC.PeerMsg.NewRequest(id, name, Encode.Auto.toString(0, arg, null, FSharpOption<ExtraCoders>.Some(Config.extra), null)));
                })));
            // The names follow the IPeerAPI constructor order that buildApi uses for its handlers.
            return new IPeerAPI(call<PeerPathOperations, bool>("bet"), call<Unit, string>("Name"), call<string, Tuple<bool, bool>>("EntryMaybeExists"),
                call<string, EntryMetadata>("GetFileMetadata"), call<string, Tuple<string, EntryMetadata>[]>("EnumerateEntries"),
                call<Tuple<string, string>, bool>("MoveFile"), call<string, bool>("CreateFile"));
        }

        /// <summary>The folders a peer shares with this device; a file is read and written over a data channel of its own.</summary>
        internal sealed class PeerFileSystem(Peer peer) : Dependencies.IFileSystem
        {
            public FSharpAsync<Tuple<bool, bool>> EntryMaybeExists(string path) => peer.bfb.EntryMaybeExists.Invoke(path);

            public FSharpAsync<EntryMetadata> GetFileMetadata(string path) => peer.bfb.GetFileMetadata.Invoke(path);

            /// <summary>
            /// The peer returns the whole folder in one call; search, sorting and paging are
            /// applied here.
            /// </summary>
            public IAsyncEnumerable EnumerateEntries(string path, FSharpOption<string> search, FSharpOption<int> skip, FSharpOption<int> take, FSharpOption<string> sortBy, FSharpOption<bool> descending) =>
                AsyncSeq.concatSeq<Tuple<string, EntryMetadata>[], Tuple<string, EntryMetadata>>(AsyncSeq.ofSeqAsync(new[] { bind(peer.bfb.EnumerateEntries.Invoke(path), entries =>
                    AsyncSeq.toArrayAsync(Dependencies.Entries.shape(entries, search, skip, take, sortBy, descending))) }));

            public FSharpAsync<Streams.IStream> OpenFile(string path)
            {
                var request = new TransferRequest(path, DownloadType.Binary, (int)Config.chunkSize);
                // The Transfer request, carrying the path and chunk size, is encoded as JSON into
                // the data channel's label.
                var label = Encode.Auto.toString(0, CoreTypes.PeerDataChannelMsg.NewTransfer(request), null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
                // Metadata is fetched first because the stream is given the file's size.
                return bind(GetFileMetadata(path), metadata => bind(peer.Connection.CreateDataChannel(label, true), dc =>
                    bind(FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(k =>
                    {
                        // OnOpen is set before ReadyState is checked, so a channel that is already
                        // open still resumes the async.
                        dc.OnOpen = k.Item1;
                        if (dc.ReadyState.Tag == RTCDataChannelState.Tags.Open) k.Item1.Invoke(null);
                    })), _ => async.Return<Streams.IStream>(new NetworkStream(request, peer, dc, metadata.Size)))));
            }

            /// <summary>
            /// A false answer from the peer becomes an IOException.
            /// </summary>
            public FSharpAsync<Unit> MoveFile(string oldPath, string newPath) =>
                bind(peer.bfb.MoveFile.Invoke(Tuple.Create(oldPath, newPath)), moved => moved ? async.Zero() : throw new IOException($"Cannot move {oldPath}"));

            public FSharpAsync<bool> CreateFile(string path) => peer.bfb.CreateFile.Invoke(path);

            /// <summary>
            /// True only when the peer reports a file, not a folder.
            /// </summary>
            public FSharpAsync<bool> FileExists(string path) => bind(EntryMaybeExists(path), e => async.Return(e.Item2));
        }
    }
}
