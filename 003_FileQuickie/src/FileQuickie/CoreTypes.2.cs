/*
 * Builds the asynchronous steps a NetworkStream uses to read byte ranges from a peer over a WebRTC
 * data channel, to set the remote length and to flush. A read takes the current position and
 * clamps the range to the known size. It registers a handler on the binary or string message
 * event, chosen by the transfer's download type, and sends a "!"-prefixed JSON ReadRequest. Each
 * reply goes to bdp together with a callback that removes that same handler, and when the read
 * completes the position moves to the clamped end. Setting the length asks the peer and changes
 * size only on a true reply, and flushing sends the written byte count while a listener waits for
 * a string reply.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Elmish;
using Fable.Remoting.DotnetClient;
using FileQuickie;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thoth.Json.Net;
using WebRTC;

using Shared;

namespace FileQuickie;

public static partial class CoreTypes {
    /// <summary>
    /// Function with no captured state that turns aco into an async, which finishes at once with
    /// unit; acv uses its shared instance when there is nothing to request.
    /// </summary>
    [Serializable]
    internal sealed class acp : FSharpFunc<Unit, FSharpAsync<Unit>> {
        [DebuggerNonUserCode]
        internal acp() {
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar) {
            return AsyncPrimitives.MakeAsync<Unit>(CoreTypes.aco.bfp);
        }

        /// <summary>
        /// Shared instance, so an empty read allocates no new closure.
        /// </summary>
        internal static readonly CoreTypes.acp bfq = new CoreTypes.acp();
    }

    /// <summary>
    /// Reply handler for one read request, specialised to a sender type: Invoke forwards the reply
    /// bytes, the sender and the removal callback to bdp.
    /// </summary>
    [Serializable]
    internal sealed class acg<T> : OptimizedClosures.FSharpFunc<FSharpFunc<Unit, Unit>, T, byte[], Unit> {

        public byte[] buffer;

        public int offset;

        /// <summary>
        /// Stream position at which the request was made, captured so that later moves of the
        /// stream's position cannot change which range the reply is matched to.
        /// </summary>
        public long lockedPosition;

        /// <summary>
        /// Clamped byte count, at most the requested count and never past the stream's size.
        /// </summary>
        public int count;

        /// <summary>
        /// Success continuation of the FromContinuations call in acn; completing it lets acv's read
        /// go on to acs.
        /// </summary>
        public FSharpFunc<Unit, Unit> success;

        /// <summary>
        /// Counter shared by every reply handled for one request; acn creates a fresh one at zero
        /// for each request.
        /// </summary>
        public FSharpRef<int> totalDownloaded;

        /// <summary>
        /// Generic parent that created this instance; Invoke reads the request values from it, and
        /// they match this instance's own fields because both come from the same constructor
        /// arguments.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public CoreTypes.acf typeFunc;

        [DebuggerNonUserCode]
        internal acg(byte[] buffer, int offset, long lockedPosition, int count, FSharpFunc<Unit, Unit> success, FSharpRef<int> totalDownloaded, CoreTypes.acf b) {
            this.buffer = buffer;
            this.offset = offset;
            this.lockedPosition = lockedPosition;
            this.count = count;
            this.success = success;
            this.totalDownloaded = totalDownloaded;
            this.typeFunc = b;
        }

        public override Unit Invoke(FSharpFunc<Unit, Unit> removeHandler, T sender, byte[] bytes) {
            CoreTypes.acf b = this.typeFunc;
            CoreTypes.bdp<T>(b.offset, b.buffer, b.lockedPosition, b.count, b.success, b.totalDownloaded, removeHandler, sender, bytes);
            return null;
        }
    }

    /// <summary>
    /// Generic wrapper that holds one read request's values so that the handler can be specialised
    /// to any sender type; aci asks for the object specialisation.
    /// </summary>
    [Serializable]
    internal sealed class acf : FSharpTypeFunc {

        public byte[] buffer;

        public int offset;

        public long lockedPosition;

        public int count;

        public FSharpFunc<Unit, Unit> success;

        public FSharpRef<int> totalDownloaded;

        [DebuggerNonUserCode]
        internal acf(byte[] buffer, int offset, long lockedPosition, int count, FSharpFunc<Unit, Unit> success, FSharpRef<int> totalDownloaded) {
            this.buffer = buffer;
            this.offset = offset;
            this.lockedPosition = lockedPosition;
            this.count = count;
            this.success = success;
            this.totalDownloaded = totalDownloaded;
        }

        /// <summary>
        /// Each call builds a new acg&lt;T&gt; that shares these same buffer, counter and
        /// continuation objects.
        /// </summary>
        [DebuggerNonUserCode]
        public override object Specialize<T>() {
            return new CoreTypes.acg<T>(buffer, offset, lockedPosition, count, success, totalDownloaded, this);
        }
    }

    /// <summary>
    /// Length change: asks the peer to set the transfer path's length to v, then hands the boolean
    /// reply to acb.
    /// </summary>
    [Serializable]
    internal sealed class ace : FSharpFunc<Unit, FSharpAsync<Unit>> {

        public CoreTypes.NetworkStream @this;

        public long v;

        internal ace(CoreTypes.NetworkStream @this, long v) { this.@this = @this; this.v = v; }

        public override FSharpAsync<Unit> Invoke(Unit unitVar) {
            // The request carries the path of this stream's transfer request and the new length v.
            FSharpAsync<bool> computation = this.@this.peer.bfb.bet.Invoke(CoreTypes.PeerPathOperations.NewSetLength(this.@this.transferRequest.path, v));
            FSharpFunc<bool, FSharpAsync<Unit>> binder = new CoreTypes.acb(this.@this, v);
            // acd binds the peer's reply to acb, so size changes only after the reply arrives.
            return AsyncPrimitives.MakeAsync<Unit>(new CoreTypes.acd(computation, binder));
        }
    }

    /// <summary>
    /// Removal callback for binary reads: it removes the delegate held by the Lazy, which is the
    /// same instance acn added, so the matching handler is the one taken off.
    /// </summary>
    [Serializable]
    internal sealed class ach : FSharpFunc<Unit, Unit> {

        public CoreTypes.NetworkStream @this;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<byte[]>> handler;

        internal ach(CoreTypes.NetworkStream @this, Lazy<FSharpHandler<byte[]>> handler) { this.@this = @this; this.handler = handler; }

        public override Unit Invoke(Unit unitVar0) {
            ((IDelegateEvent<FSharpHandler<byte[]>>)this.@this.onBinMessageEvent.Publish).RemoveHandler(this.handler.Value);
            return null;
        }
    }

    /// <summary>
    /// Target of the binary message delegate: on each reply it builds a removal callback for its
    /// own handler and calls the object specialisation of the generic handler with it, the sender
    /// and the bytes.
    /// </summary>
    [Serializable]
    internal sealed class aci {

        public CoreTypes.NetworkStream @this;

        public FSharpTypeFunc hFunc;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<byte[]>> handler;

        internal aci(CoreTypes.NetworkStream @this, FSharpTypeFunc hFunc, Lazy<FSharpHandler<byte[]>> handler) { this.@this = @this; this.hFunc = hFunc; this.handler = handler; }

        internal void Invoke(object delegateArg0, byte[] delegateArg1) {
            FSharpTypeFunc typeFunc = this.hFunc;
            FSharpFunc<Unit, Unit> removeHandler = new CoreTypes.ach(this.@this, this.handler);
            // The specialisation is curried: it is first given the removal callback, then the
            // sender and bytes are passed together through InvokeFast.
            FSharpFunc<object, byte[]>.InvokeFast<Unit>(((FSharpFunc<FSharpFunc<Unit, Unit>, FSharpFunc<object, FSharpFunc<byte[], Unit>>>)typeFunc.Specialize<object>()).Invoke(removeHandler), delegateArg0, delegateArg1);
        }
    }

    /// <summary>
    /// Removal callback for text reads; like ach, it removes the exact delegate kept in the Lazy.
    /// </summary>
    [Serializable]
    internal sealed class ack : FSharpFunc<Unit, Unit> {

        public CoreTypes.NetworkStream @this;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<string>> handler;

        internal ack(CoreTypes.NetworkStream @this, Lazy<FSharpHandler<string>> handler) { this.@this = @this; this.handler = handler; }

        public override Unit Invoke(Unit unitVar0) {
            ((IDelegateEvent<FSharpHandler<string>>)this.@this.onStrMessageEvent.Publish).RemoveHandler(this.handler.Value);
            return null;
        }
    }

    /// <summary>
    /// Target of the string message delegate for text transfers: it decodes each message from
    /// URI-safe Base64 before passing it to bdp.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class acl {

        public CoreTypes.NetworkStream @this;

        public byte[] buffer;

        public int offset;

        public long lockedPosition;

        public int count;

        public FSharpFunc<Unit, Unit> success;

        public FSharpRef<int> totalDownloaded;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<string>> handler;

        internal acl(CoreTypes.NetworkStream @this, byte[] buffer, int offset, long lockedPosition, int count, FSharpFunc<Unit, Unit> success, FSharpRef<int> totalDownloaded, Lazy<FSharpHandler<string>> handler) {
            this.@this = @this; this.buffer = buffer; this.offset = offset; this.lockedPosition = lockedPosition; this.count = count; this.success = success; this.totalDownloaded = totalDownloaded; this.handler = handler;
        }

        internal void Invoke(object sender, string str) {
            FSharpOption<byte[]> fSharpOptionFromURIBase = Security.FromURIBase64(str);
            // A message that does not decode is ignored and the handler stays registered, so a
            // later valid reply can still complete the read.
            if (fSharpOptionFromURIBase == null) {
                return;
            }
            FSharpOption<byte[]> fSharpOption = fSharpOptionFromURIBase;
            // No sender is passed here; removal goes through ack, because this handler sits on the
            // string event.
            CoreTypes.bdp<object>(this.offset, this.buffer, this.lockedPosition, this.count, this.success, this.totalDownloaded, new CoreTypes.ack(this.@this, this.handler), null, fSharpOption.Value);
        }
    }

    /// <summary>
    /// Factory for the Lazy string handler; the delegate it returns is bound to a new acl that
    /// carries the same Lazy, so the handler can remove itself.
    /// </summary>
    [Serializable]
    internal sealed class acm : FSharpFunc<Unit, FSharpHandler<string>> {

        public CoreTypes.NetworkStream @this;

        public byte[] buffer;

        public int offset;

        public long lockedPosition;

        public int count;

        public FSharpFunc<Unit, Unit> success;

        public FSharpRef<int> totalDownloaded;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<string>> handler;

        internal acm(CoreTypes.NetworkStream @this, byte[] buffer, int offset, long lockedPosition, int count, FSharpFunc<Unit, Unit> success, FSharpRef<int> totalDownloaded, Lazy<FSharpHandler<string>> handler) {
            this.@this = @this; this.buffer = buffer; this.offset = offset; this.lockedPosition = lockedPosition; this.count = count; this.success = success; this.totalDownloaded = totalDownloaded; this.handler = handler;
        }

        public override FSharpHandler<string> Invoke(Unit unitVar) {
            return new FSharpHandler<string>(new CoreTypes.acl(this.@this, this.buffer, this.offset, this.lockedPosition, this.count, this.success, this.totalDownloaded, this.handler).Invoke);
        }
    }

    /// <summary>
    /// Factory for the Lazy binary handler, building an aci that holds the Lazy it is stored in.
    /// </summary>
    [Serializable]
    internal sealed class acj : FSharpFunc<Unit, FSharpHandler<byte[]>> {

        public CoreTypes.NetworkStream @this;

        public FSharpTypeFunc hFunc;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Lazy<FSharpHandler<byte[]>> handler;

        internal acj(CoreTypes.NetworkStream @this, FSharpTypeFunc hFunc, Lazy<FSharpHandler<byte[]>> handler) { this.@this = @this; this.hFunc = hFunc; this.handler = handler; }

        public override FSharpHandler<byte[]> Invoke(Unit unitVar) {
            return new FSharpHandler<byte[]>(new CoreTypes.aci(this.@this, this.hFunc, this.handler).Invoke);
        }
    }

    /// <summary>
    /// Body of the FromContinuations call for one read: it receives success, error and cancel
    /// continuations, installs a reply handler and sends the request.
    /// </summary>
    [Serializable]
    internal sealed class acn : FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit> {

        public CoreTypes.NetworkStream @this;

        public byte[] buffer;

        public int offset;

        public long lockedPosition;

        public int count;

        public override Unit Invoke(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> tupledArg) {
            FSharpFunc<Unit, Unit> item = tupledArg.Item1;
            FSharpFunc<Exception, Unit> item1 = tupledArg.Item2;
            FSharpFunc<OperationCanceledException, Unit> item2 = tupledArg.Item3;
            // New counter at zero for this request, shared by every reply delivered to the
            // handler.
            FSharpRef<int> fSharpRef = new FSharpRef<int>(0);
            FSharpTypeFunc fSharpTypeFunc = new CoreTypes.acf(this.buffer, this.offset, this.lockedPosition, this.count, item, fSharpRef);
            CoreTypes.DownloadType dFile = this.@this.transferRequest.downloadType;
            CoreTypes.DownloadType dFile1 = CoreTypes.DownloadType.Binary;
            Lazy<FSharpHandler<byte[]>> binHandler = null;
            Lazy<FSharpHandler<string>> strHandler = null;
            // Binary transfers receive raw byte messages; every other download type receives
            // strings, which acl decodes.
            if (object.Equals(dFile, dFile1)) {
                // The factory is built while the Lazy is still null because the Lazy needs the
                // factory; the field is filled in on the next line but one.
                CoreTypes.acj binHandlerFactory = new CoreTypes.acj(this.@this, fSharpTypeFunc, binHandler);
                binHandler = LazyExtensions.Create<FSharpHandler<byte[]>>(binHandlerFactory);
                // Must come before .Value on the next line: forcing the Lazy runs the factory,
                // which copies this field into aci, and a null copy would leave the handler unable
                // to remove itself.
                binHandlerFactory.handler = binHandler;
                // Forcing it here means the delegate that is added and the one ach later removes
                // are one and the same instance.
                FSharpHandler<byte[]> value = binHandler.Value;
                // The handler is registered before the request is sent, so a reply that arrives
                // very quickly is not missed.
                this.@this.onBinMessageEvent.Publish.AddHandler(value);
            } else {
                CoreTypes.acm strHandlerFactory = new CoreTypes.acm(this.@this, this.buffer, this.offset, this.lockedPosition, this.count, item, fSharpRef, strHandler);
                strHandler = LazyExtensions.Create<FSharpHandler<string>>(strHandlerFactory);
                // Same ordering rule as the binary branch: set the field, then force the Lazy.
                strHandlerFactory.handler = strHandler;
                FSharpHandler<string> fSharpHandler = strHandler.Value;
                this.@this.onStrMessageEvent.Publish.AddHandler(fSharpHandler);
            }
            RTCDataChannelBase dataChannel = this.@this.dc;
            // Asks for count bytes from lockedPosition; if position were 90, the count 20 and size
            // 100, acv would have clamped count to 10 here.
            ReadRequest readRequest = new ReadRequest(this.lockedPosition, this.count);
            try {
                // The "!" prefix comes before the JSON text, which is encoded with indent 4 and
                // the extra coders from Config.
                dataChannel.Send(string.Concat("!", Encode.Auto.toString<ReadRequest>(4, readRequest, null, FSharpOption<ExtraCoders>.Some(Config.extra), null)));
            } catch {
                // No reply will come to a request that was never sent: its handler goes with it.
                if (binHandler != null) new CoreTypes.ach(this.@this, binHandler).Invoke(null);
                else new CoreTypes.ack(this.@this, strHandler).Invoke(null);
                // The error is rethrown so that FromContinuations fails the read instead of
                // waiting for a reply.
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// Async body that finishes at once with unit, shared through bfp.
    /// </summary>
    [Serializable]
    internal sealed class aco : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
        [DebuggerNonUserCode]
        internal aco() {
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
            return ctxt.OnSuccess(null);
        }

        internal static readonly CoreTypes.aco bfp = new CoreTypes.aco();
    }

    /// <summary>
    /// Sequences a unit computation and then runs the binder on its unit result.
    /// </summary>
    [Serializable]
    internal sealed class acq : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

        [DebuggerNonUserCode]
        internal acq(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder) {
            this.computation = computation;
            this.binder = binder;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
            return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
        }
    }

    /// <summary>
    /// Async body that finishes at once with readBytes.
    /// </summary>
    [Serializable]
    internal sealed class acr : FSharpFunc<AsyncActivation<int>, AsyncReturn> {

        public int readBytes;

        [DebuggerNonUserCode]
        internal acr(int readBytes) {
            this.readBytes = readBytes;
        }

        public override AsyncReturn Invoke(AsyncActivation<int> ctxt) {
            return ctxt.OnSuccess(this.readBytes);
        }
    }

    /// <summary>
    /// Final step of a read, run after the request has completed: it moves the stream position to
    /// the clamped end and returns how many bytes that covers.
    /// </summary>
    [Serializable]
    internal sealed class acs : FSharpFunc<Unit, FSharpAsync<int>> {

        public CoreTypes.NetworkStream @this;

        public long lockedPosition;

        public long endL;

        public override FSharpAsync<int> Invoke(Unit unitVar) {
            // The difference fits in an int because endL is at most lockedPosition + count; for
            // position 90, count 20 and size 100 it is 10.
            int num = (int)(this.endL - this.lockedPosition);
            // The position is set only once the request has finished, so a read that fails leaves
            // it unchanged.
            this.@this.position = this.endL;
            return AsyncPrimitives.MakeAsync<int>(new CoreTypes.acr(num));
        }
    }

    /// <summary>
    /// Continuation that ignores its unit argument and returns the stored int computation.
    /// </summary>
    [Serializable]
    internal sealed class act : FSharpFunc<Unit, FSharpAsync<int>> {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<int> computation2;

        [DebuggerNonUserCode]
        internal act(FSharpAsync<int> computation2) {
            this.computation2 = computation2;
        }

        public override FSharpAsync<int> Invoke(Unit unitVar0) {
            return this.computation2;
        }
    }

    /// <summary>
    /// Runs computation1, then part2, and yields part2's int as the read result.
    /// </summary>
    [Serializable]
    internal sealed class acu : FSharpFunc<AsyncActivation<int>, AsyncReturn> {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation1;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Unit, FSharpAsync<int>> part2;

        [DebuggerNonUserCode]
        internal acu(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<int>> part2) {
            this.computation1 = computation1;
            this.part2 = part2;
        }

        public override AsyncReturn Invoke(AsyncActivation<int> ctxt) {
            return AsyncPrimitives.Bind<int, Unit>(ctxt, this.computation1, this.part2);
        }
    }

    [Serializable]
    internal sealed partial class acv : FSharpFunc<Unit, FSharpAsync<int>> {

        public CoreTypes.NetworkStream @this;

        public byte[] buffer;

        public int offset;

        public int count;

        internal acv(CoreTypes.NetworkStream @this, byte[] buffer, int offset, int count) { this.@this = @this; this.buffer = buffer; this.offset = offset; this.count = count; }

        /// <summary>Asks the peer for the range from the position, clamped to the size, and ends when it has all arrived.</summary>
        public override FSharpAsync<int> Invoke(Unit unitVar) {
            // The position is read once into a local so that the request and the final position
            // update both use the same starting point.
            long lockedPosition = this.@this.position;
            // The end is clamped to the size: with size 100, position 90 and count 20 the read
            // stops at 100.
            long endL = Math.Min(lockedPosition + count, this.@this.size);
            // A request is sent only for a range that is not empty; at or beyond the size, acp
            // finishes at once and acs returns 0 (or less when the position is past the size) with
            // the position moved to endL.
            FSharpAsync<Unit> computation1 = endL > lockedPosition
                ? FSharpAsync.FromContinuations(new CoreTypes.acn { @this = this.@this, buffer = buffer, offset = offset, lockedPosition = lockedPosition, count = (int)(endL - lockedPosition) })
                : CoreTypes.acp.bfq.Invoke(null);
            // acu runs the request first and then acs, which moves the position and returns the
            // count.
            return AsyncPrimitives.MakeAsync<int>(new CoreTypes.acu(computation1, new CoreTypes.acs { @this = this.@this, lockedPosition = lockedPosition, endL = endL }));
        }
    }

    internal sealed partial class FlushAsyncBody : FSharpFunc<Unit, FSharpAsync<Unit>> {

        public override FSharpAsync<Unit> Invoke(Unit unitVar) {
            // Eight bytes hold writtenSoFar in little-endian order: 258 becomes 2, 1, 0, 0, 0, 0,
            // 0, 0.
            byte[] numArray = ArrayModule.ZeroCreate<byte>(8);
            numArray[0] = (byte)(this.@this.writtenSoFar & (long)255);
            numArray[1] = (byte)(this.@this.writtenSoFar >> 8 & (long)255);
            numArray[2] = (byte)(this.@this.writtenSoFar >> 16 & (long)255);
            numArray[3] = (byte)(this.@this.writtenSoFar >> 24 & (long)255);
            numArray[4] = (byte)(this.@this.writtenSoFar >> 32 & (long)255);
            numArray[5] = (byte)(this.@this.writtenSoFar >> 40 & (long)255);
            numArray[6] = (byte)(this.@this.writtenSoFar >> 48 & (long)255);
            numArray[7] = (byte)(this.@this.writtenSoFar >> 56 & (long)255);
            FSharpFunc<byte[], FSharpAsync<Unit>> fSharpFunc;
            CoreTypes.DownloadType dFile = this.@this.transferRequest.downloadType;
            CoreTypes.DownloadType dFile1 = CoreTypes.DownloadType.Binary;
            // Binary transfers send the bytes directly on the channel; others send them as Base64
            // text through the stream.
            if (object.Equals(dFile, dFile1)) {
                RTCDataChannelBase rTCDataChannelBase = this.@this.dc;
                CoreTypes.SendBinaryFunc binarySender = new CoreTypes.SendBinaryFunc(rTCDataChannelBase);
                fSharpFunc = binarySender;
            } else {
                CoreTypes.SendBase64Func textSender = new CoreTypes.SendBase64Func(this.@this);
                fSharpFunc = textSender;
            }
            FSharpFunc<byte[], FSharpAsync<Unit>> item = fSharpFunc;
            // Waits on the string message event, filtered by ParseControlMessage, for the flush
            // reply.
            FSharpAsync<object> fSharpAsyncSingleton = Event.waitWithTimeout<string, object>(CoreTypes.ParseControlMessage.@delegate, -1, this.@this.onStrMessageEvent.Publish, CoreTypes.IdentityUnit.@delegate);
            // Starting the wait as a child makes the listener subscribe when this step runs,
            // before the continuation sends the eight bytes, so an early reply is still seen.
            FSharpAsync<FSharpAsync<object>> fSharpAsyncSingleton1 = FSharpAsync.StartChild<object>(fSharpAsyncSingleton, null);
            CoreTypes.SendThenAwaitFlushResponse continuation = new CoreTypes.SendThenAwaitFlushResponse(this.@this, numArray, item);
            // The child is started first and then handed to SendThenAwaitFlushResponse along with
            // the bytes and the chosen sender.
            return AsyncPrimitives.MakeAsync<Unit>(new CoreTypes.BindFlushResponseWaiter(fSharpAsyncSingleton1, continuation));
        }
    }

    /// <summary>
    /// Continuation of a length change: stores v as the new size only when the peer answers true,
    /// and finishes either way.
    /// </summary>
    [Serializable]
    internal sealed class acb : FSharpFunc<bool, FSharpAsync<Unit>> {

        public CoreTypes.NetworkStream @this;

        public long v;

        internal acb(CoreTypes.NetworkStream @this, long v) { this.@this = @this; this.v = v; }

        public override FSharpAsync<Unit> Invoke(bool setLength) {
            if (setLength) {
                this.@this.size = this.v;
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
            // On a false reply the size is left as it was and no error is raised.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    /// <summary>
    /// Binds the peer's boolean reply to acb inside the async started by ace.
    /// </summary>
    [Serializable]
    internal sealed class acd : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<bool> computation;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<bool, FSharpAsync<Unit>> binder;

        [DebuggerNonUserCode]
        internal acd(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Unit>> binder) {
            this.computation = computation;
            this.binder = binder;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
            return AsyncPrimitives.Bind<Unit, bool>(ctxt, this.computation, this.binder);
        }
    }
}
