/*
 * Serves one peer's transfer request as a chain of async continuation classes, each holding the
 * request state and binding the next step. The chain switches to a new thread and picks a binary
 * or string sender. It starts watching for the data channel to close and maps the requested path
 * to permission bits and a path. It stops early if neither permission bit 1 nor bit 2 is set, or
 * if the file does not exist. Otherwise it opens the bit-2 stream behind a mailbox processor, then
 * the bit-1 stream, and hands both to withReadFileStream; Using disposes the streams and the
 * processor when their scopes end.
 */
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WebRTC;

namespace FileQuickie
{
  public static partial class CoreState {

    [Serializable]
    internal sealed partial class HandleTransferRequestBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
      /// <summary>
      /// Carries the same four values as the next steps; each later step copies forward only the
      /// fields it still needs.
      /// </summary>
      public Shared.Client.PeerId peerId;
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;

      internal HandleTransferRequestBody(Shared.Client.PeerId peerId, RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest) {
        this.peerId = peerId;
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
      }
    }

    /// <summary>
    /// First step of the chain, moving the work off the caller's thread before any file or channel
    /// work starts.
    /// </summary>
    [Serializable]
    internal sealed class StartOnNewThread : FSharpFunc<Unit, FSharpAsync<Unit>> {
      public Shared.Client.PeerId peerId;
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;

      internal StartOnNewThread(Shared.Client.PeerId peerId, RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest) {
        this.peerId = peerId;
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
      }

      /// <summary>
      /// SwitchToNewThread completes on a fresh thread, so PrepareTransfer and everything bound
      /// after it run there.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
          FSharpAsync.SwitchToNewThread(),
          new PrepareTransfer(peerId, dataChannel, model, transferRequest));
      }
    }

    /// <summary>
    /// Chooses the sender and starts the close watcher, then passes both to path resolution.
    /// </summary>
    [Serializable]
    internal sealed class PrepareTransfer : FSharpFunc<Unit, FSharpAsync<Unit>> {
      public Shared.Client.PeerId peerId;
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;

      internal PrepareTransfer(Shared.Client.PeerId peerId, RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest) {
        this.peerId = peerId;
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
      }

      public override FSharpAsync<Unit> Invoke(Unit _arg1) {
        // Binary downloads send raw chunks; any other download type goes through sendStringAsync
        // instead.
        var send = transferRequest.downloadType.Equals((object)CoreTypes.DownloadType.Binary, LanguagePrimitives.GenericEqualityComparer)
          ? sendBinaryAsync(dataChannel)
          : sendStringAsync(dataChannel);

        // StartChild only runs onclose once the outer Bind runs it; the value passed on is an
        // async that waits for that child to finish, while the child runs alongside the transfer.
        var waitForClose = FSharpAsync.StartChild(onclose(dataChannel), null);

        // The awaiter from StartChild arrives as the waitForClose argument of
        // ResolveTransferPath.Invoke.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
          waitForClose,
          new ResolveTransferPath(peerId, dataChannel, model, transferRequest, send));
      }
    }

    /// <summary>
    /// Resolves the requested path against the requesting peer and checks the permission bits
    /// before touching the file system.
    /// </summary>
    [Serializable]
    internal sealed class ResolveTransferPath : FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>> {
      public Shared.Client.PeerId peerId;
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;
      public FSharpFunc<byte[], FSharpAsync<Unit>> send;

      internal ResolveTransferPath(Shared.Client.PeerId peerId, RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send) {
        this.peerId = peerId;
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
        this.send = send;
      }

      public override FSharpAsync<Unit> Invoke(FSharpAsync<Unit> waitForClose) {
        // Logged before the path is mapped, so it shows the path exactly as the peer sent it.
        Console.WriteLine($"Transfer Request: {transferRequest.path}");

        // A fresh id for each request, carried through every later step.
        var requestId = Guid.NewGuid();
        // Looks the peer up by its Id in model.peers; the peer must already be there.
        var peer = model.peers[peerId.Id];
        // pathMapper's result is unwrapped with Value without any check; Item2 is the permission
        // mask and Item3 the path used on the VFS.
        var resolvedPath = PeerAPI.pathMapper(peer, model, transferRequest.path).Value;
        var permissions = resolvedPath.Item2;
        var path = resolvedPath.Item3;

        // Either bit is enough to go on, e.g. permissions 1, 2 or 3 all pass, while 0 or 4 fail
        // both tests.
        if ((permissions & 1L) == 1L || (permissions & 2L) == 2L) {
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
            model.VFS.FileExists(path),
            new OnFileExists(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path));
        }
        // With neither bit set, the request ends here with an empty workflow: nothing is opened or
        // sent.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    /// <summary>
    /// Receives the existence check and sets up the per-transfer counters and the first stream.
    /// </summary>
    [Serializable]
    internal sealed class OnFileExists : FSharpFunc<bool, FSharpAsync<Unit>> {
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;
      public FSharpFunc<byte[], FSharpAsync<Unit>> send;
      public FSharpAsync<Unit> waitForClose;
      public Guid requestId;
      public CoreTypes.Peer peer;
      public long permissions;
      public string path;

      internal OnFileExists(RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, CoreTypes.Peer peer, long permissions, string path) {
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
        this.send = send;
        this.waitForClose = waitForClose;
        this.requestId = requestId;
        this.peer = peer;
        this.permissions = permissions;
        this.path = path;
      }

      public override FSharpAsync<Unit> Invoke(bool fExists) {
        // A missing file also ends the workflow quietly, without any reply on the channel.
        if (!fExists) {
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        // Reference cells so that every later closure, including the write processor, shares the
        // same running totals.
        var totalBytesRead = new FSharpRef<long>(0L);
        var totalBytesWritten = new FSharpRef<long>(0L);
        // Local wall-clock time at the start, passed down with the counters.
        var startTime = DateTime.Now;

        // Bit 2 decides this stream: with permissions 3 or 2 the file is opened here; with
        // permissions 1 the np.azo workflow is used instead.
        var openWriteFile = (permissions & 2L) == 2L
          ? model.VFS.OpenFile(path)
          : ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(np.azo);

        // The opened stream becomes the argument of UseWriteFileStream.Invoke.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
          openWriteFile,
          new UseWriteFileStream(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime));
      }
    }

    /// <summary>
    /// Scopes the first stream so it is disposed once the rest of the chain finishes or fails.
    /// </summary>
    [Serializable]
    internal sealed class UseWriteFileStream : FSharpFunc<Streams.IStream, FSharpAsync<Unit>> {
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;
      public FSharpFunc<byte[], FSharpAsync<Unit>> send;
      public FSharpAsync<Unit> waitForClose;
      public Guid requestId;
      public CoreTypes.Peer peer;
      public long permissions;
      public string path;
      public FSharpRef<long> totalBytesRead;
      public FSharpRef<long> totalBytesWritten;
      public DateTime startTime;

      internal UseWriteFileStream(RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, CoreTypes.Peer peer, long permissions, string path, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime) {
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
        this.send = send;
        this.waitForClose = waitForClose;
        this.requestId = requestId;
        this.peer = peer;
        this.permissions = permissions;
        this.path = path;
        this.totalBytesRead = totalBytesRead;
        this.totalBytesWritten = totalBytesWritten;
        this.startTime = startTime;
      }

      public override FSharpAsync<Unit> Invoke(Streams.IStream writeFileStream) {
        // Using passes the same stream on to StartWriteProcessor and disposes it when that
        // workflow ends.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Using(
          writeFileStream,
          new StartWriteProcessor(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime));
      }
    }

    /// <summary>
    /// Builds the mailbox processor that owns all access to the first stream.
    /// </summary>
    [Serializable]
    internal sealed class StartWriteProcessor : FSharpFunc<Streams.IStream, FSharpAsync<Unit>> {
      public RTCDataChannelBase dataChannel;
      public CoreTypes.CoreModel model;
      public CoreTypes.TransferRequest transferRequest;
      public FSharpFunc<byte[], FSharpAsync<Unit>> send;
      public FSharpAsync<Unit> waitForClose;
      public Guid requestId;
      public CoreTypes.Peer peer;
      public long permissions;
      public string path;
      public FSharpRef<long> totalBytesRead;
      public FSharpRef<long> totalBytesWritten;
      public DateTime startTime;

      internal StartWriteProcessor(RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, CoreTypes.Peer peer, long permissions, string path, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime) {
        this.dataChannel = dataChannel;
        this.model = model;
        this.transferRequest = transferRequest;
        this.send = send;
        this.waitForClose = waitForClose;
        this.requestId = requestId;
        this.peer = peer;
        this.permissions = permissions;
        this.path = path;
        this.totalBytesRead = totalBytesRead;
        this.totalBytesWritten = totalBytesWritten;
        this.startTime = startTime;
      }

      public override FSharpAsync<Unit> Invoke(Streams.IStream writeFileStream) {
        // Prevent disk IO contention with a FIFO write queue
        var writeProcessor = FSharpMailboxProcessor<byte[]>.Start(new nn(dataChannel, totalBytesWritten, writeFileStream), null);

        // The processor is disposed with Using as well, after the read side has finished.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Using(
          writeProcessor,
          new WriteProcessorBody(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime));
      }
    }

    internal sealed partial class WriteProcessorBody : FSharpFunc<FSharpMailboxProcessor<byte[]>, FSharpAsync<Unit>> {
      /// <summary>
      /// Bit 1 decides the second stream in the same way: with permissions 2 only, the np.azo
      /// workflow is used instead of OpenFile.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<byte[]> writeProcessor) {
        var openReadFile = (permissions & 1L) == 1L
          ? model.VFS.OpenFile(path)
          : ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(np.azo);

        // withReadFileStream receives the processor and the shared counters, so the read side and
        // the write queue update the same totals.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
          openReadFile,
          withReadFileStream(dataChannel, transferRequest, send, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor));
      }
    }

    /// <summary>
    /// Exception filter for the transfer: every exception is accepted and turned into the
    /// handleTransferFailure workflow.
    /// </summary>
    [Serializable]
    internal sealed class TransferFailureHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>> {
      internal TransferFailureHandler() {
      }

      public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception edi) {
        // Always Some, so no exception type is passed on unhandled by this filter.
        return FSharpOption<FSharpAsync<Unit>>.Some(handleTransferFailure(edi));
      }

      /// <summary>
      /// Single shared instance; the class has no fields, so one object serves every transfer.
      /// </summary>
      internal static readonly TransferFailureHandler Instance = new TransferFailureHandler();
    }
  }
}
