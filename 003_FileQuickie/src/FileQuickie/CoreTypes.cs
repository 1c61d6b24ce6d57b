/*
 * Defines the values exchanged over a peer data channel and a stream that moves bytes across a
 * WebRTC data channel. FlushResponse pairs two long counters with field-by-field equality,
 * ordering and hashing, and PeerDataChannelMsg wraps a single TransferRequest case. NetworkStream
 * holds the channel, position, size and a written-so-far counter, and exposes text and binary
 * message events that MessageRouter raises according to payload type. Its async members are built
 * with Delay over closure classes, so no work runs until the returned async is started. One
 * closure chain sends a buffer, awaits a previously obtained waiter, and only then resets
 * writtenSoFar to zero.
 */
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static FileQuickie.Streams;

namespace FileQuickie;

public static partial class CoreTypes
{
	/// <summary>
	/// Immutable pair of long counters with value semantics: two instances are equal, hash alike
	/// and sort by their field values rather than by reference.
	/// </summary>
	[Serializable]
	[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.RecordType)]
	public sealed class FlushResponse : IEquatable<FlushResponse>, System.Collections.IStructuralEquatable, IComparable<FlushResponse>,
		IComparable, System.Collections.IStructuralComparable
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		internal readonly long requestedFlush;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		internal readonly long flushedAt;

		[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0)]
		public long RequestedFlush => requestedFlush;

		[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1)]
		public long FlushedAt => flushedAt;

		/// <summary>
		/// Both values are stored as given with no range check, so negative or out-of-order pairs
		/// are accepted.
		/// </summary>
		public FlushResponse(long requestedFlush, long flushedAt)
		{
			this.requestedFlush = requestedFlush;
			this.flushedAt = flushedAt;
		}

		/// <summary>
		/// The %+A format prints the record structurally, including field names and values.
		/// </summary>
		public override string ToString()
		{
			return
				Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<FlushResponse, string>>
				((Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<FlushResponse, string>, Microsoft.FSharp.Core.Unit, string, string>)(object)new
					Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<FlushResponse, string>, Microsoft.FSharp.Core.Unit, string, string,
						FlushResponse>("%+A")).Invoke(this);
		}

		/// <summary>
		/// Orders lexicographically: requestedFlush decides first and flushedAt only breaks ties.
		/// For example, (5, 10) against (5, 3) ties on 5 and returns 1 because 10 &gt; 3. A null
		/// argument makes any instance compare greater.
		/// </summary>
		public int CompareTo(FlushResponse obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					long left = requestedFlush;
					long right = obj.requestedFlush;
					int result;
					// Using < and > gives -1, 0 or 1 without subtracting, so extreme pairs such as
					// long.MinValue against 1 cannot overflow the result.
					if (left < right)
					{
						result = -1;
					}
					else
					{
						result = ((left > right) ? 1 : 0);
					}

					if (result < 0)
					{
						return result;
					}

					if (result > 0)
					{
						return result;
					}

					left = flushedAt;
					right = obj.flushedAt;
					if (left < right)
					{
						return -1;
					}

					return (left > right) ? 1 : 0;
				}

				return 1;
			}

			if (obj != null)
			{
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// The cast throws InvalidCastException for an argument of another type, while a null
		/// argument passes the cast and yields 1.
		/// </summary>
		public int CompareTo(object obj)
		{
			return CompareTo((FlushResponse)obj);
		}

		/// <summary>
		/// Uses the same ordering as the typed overload; the comparer argument is never consulted
		/// because both fields are primitive longs.
		/// </summary>
		public int CompareTo(object obj, System.Collections.IComparer comp)
		{
			FlushResponse flushResponse = (FlushResponse)obj;
			if (this != null)
			{
				if ((FlushResponse)obj != null)
				{
					long left = requestedFlush;
					long right = flushResponse.requestedFlush;
					int result;
					if (left < right)
					{
						result = -1;
					}
					else
					{
						result = ((left > right) ? 1 : 0);
					}

					if (result < 0)
					{
						return result;
					}

					if (result > 0)
					{
						return result;
					}

					left = flushedAt;
					right = flushResponse.flushedAt;
					if (left < right)
					{
						return -1;
					}

					return (left > right) ? 1 : 0;
				}

				return 1;
			}

			if ((FlushResponse)obj != null)
			{
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// Folds each long into an int by XOR-ing its low and high halves, then mixes that into a
		/// running hash with the shifts and a fixed constant. flushedAt is mixed before
		/// requestedFlush, so swapping the two steps would change every hash value. The comparer
		/// argument is not used.
		/// </summary>
		public int GetHashCode(System.Collections.IEqualityComparer comp)
		{
			if (this != null)
			{
				int hash = 0;
				long value = flushedAt;
				// Folding example: for value = 2^32 + 5, (int)value is 5 and (int)(value >> 32) is
				// 1, so the folded term is 5 ^ 1 = 4.
				hash = -1640531527 + (((int)value ^ (int)(value >> 32)) + ((hash << 6) + (hash >> 2)));
				value = requestedFlush;
				hash = -1640531527 + (((int)value ^ (int)(value >> 32)) + ((hash << 6) + (hash >> 2)));
				return hash;
			}

			return 0;
		}

		/// <summary>
		/// Routing through GenericEqualityComparer keeps this hash identical to the one produced by
		/// structural hashing.
		/// </summary>
		public sealed override int GetHashCode()
		{
			return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
		}

		/// <summary>
		/// True only when obj is a FlushResponse with both fields equal; null or another type gives
		/// false.
		/// </summary>
		public bool Equals(object obj, System.Collections.IEqualityComparer comp)
		{
			if (this != null)
			{
				FlushResponse flushResponse = obj as FlushResponse;
				if (flushResponse == null)
				{
					return false;
				}

				if (requestedFlush == flushResponse.requestedFlush)
				{
					return flushedAt == flushResponse.flushedAt;
				}

				return false;
			}

			return !(obj != null);
		}

		public bool Equals(FlushResponse obj)
		{
			if (this != null)
			{
				if (obj == null)
				{
					return false;
				}

				if (requestedFlush == obj.requestedFlush)
				{
					return flushedAt == obj.flushedAt;
				}

				return false;
			}

			return !(obj != null);
		}

		/// <summary>
		/// A non-FlushResponse or null argument gives false before the typed Equals runs.
		/// </summary>
		public sealed override bool Equals(object obj)
		{
			FlushResponse flushResponse = obj as FlushResponse;
			if (flushResponse == null)
			{
				return false;
			}

			return Equals(flushResponse);
		}
	}

	/// <summary>
	/// Single-case union wrapping one TransferRequest. Tag is always 0, and equality, ordering and
	/// hashing all delegate to the wrapped request.
	/// </summary>
	[Serializable]
	[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.SumType)]
	public sealed class PeerDataChannelMsg : IEquatable<PeerDataChannelMsg>, System.Collections.IStructuralEquatable, IComparable<PeerDataChannelMsg>,
		IComparable, System.Collections.IStructuralComparable
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		internal readonly TransferRequest item;

		[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 0)]
		public static PeerDataChannelMsg NewTransfer(TransferRequest item)
		{
			return new PeerDataChannelMsg(item);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		internal PeerDataChannelMsg(TransferRequest item)
		{
			this.item = item;
		}

		[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
		[System.Diagnostics.DebuggerNonUserCode]
		public TransferRequest Item
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return item;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public int Tag
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Backs the DebuggerDisplay attribute on the class, so the debugger shows the formatted
		/// union instead of the type name.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		[System.Diagnostics.DebuggerNonUserCode]
		internal object __DebugDisplay()
		{
			return
				Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>>
					((Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>, Microsoft.FSharp.Core.Unit, string, string>)(object)new
						Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>, Microsoft.FSharp.Core.Unit, string, string,
							string>("%+0.8A")).Invoke(this);
		}

		public override string ToString()
		{
			return
				Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>>
				((Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>, Microsoft.FSharp.Core.Unit, string, string>)(object)new
					Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<PeerDataChannelMsg, string>, Microsoft.FSharp.Core.Unit, string, string,
						PeerDataChannelMsg>("%+A")).Invoke(this);
		}

		/// <summary>
		/// Delegates to TransferRequest's structural CompareTo using the generic comparer. A null
		/// argument makes any instance compare greater.
		/// </summary>
		public int CompareTo(PeerDataChannelMsg obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					PeerDataChannelMsg peerDataChannelMsg = this;
					PeerDataChannelMsg peerDataChannelMsg2 = obj;
					System.Collections.IComparer comp = Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer;
					TransferRequest thisItem = peerDataChannelMsg.item;
					TransferRequest otherItem = peerDataChannelMsg2.item;
					return thisItem.CompareTo((object)otherItem, comp);
				}

				return 1;
			}

			if (obj != null)
			{
				return -1;
			}

			return 0;
		}

		public int CompareTo(object obj)
		{
			return CompareTo((PeerDataChannelMsg)obj);
		}

		/// <summary>
		/// Same ordering as the typed overload, but passes the caller's comparer through to the
		/// wrapped request.
		/// </summary>
		public int CompareTo(object obj, System.Collections.IComparer comp)
		{
			PeerDataChannelMsg peerDataChannelMsg = (PeerDataChannelMsg)obj;
			if (this != null)
			{
				if ((PeerDataChannelMsg)obj != null)
				{
					PeerDataChannelMsg peerDataChannelMsg2 = this;
					PeerDataChannelMsg peerDataChannelMsg3 = peerDataChannelMsg;
					TransferRequest thisItem = peerDataChannelMsg2.item;
					TransferRequest otherItem = peerDataChannelMsg3.item;
					return thisItem.CompareTo((object)otherItem, comp);
				}

				return 1;
			}

			if ((PeerDataChannelMsg)obj != null)
			{
				return -1;
			}

			return 0;
		}

		public int GetHashCode(System.Collections.IEqualityComparer comp)
		{
			if (this != null)
			{
				int num = 0;
				PeerDataChannelMsg peerDataChannelMsg = this;
				// Because num starts at 0, both shift terms are zero, and the hash reduces to the
				// fixed constant plus the item's hash.
				num = (-1640531527 + (peerDataChannelMsg.item.GetHashCode(comp) + ((num << 6) + (num >> 2))));
				return num;
			}

			return 0;
		}

		public sealed override int GetHashCode()
		{
			return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
		}

		/// <summary>
		/// Equal when obj is a PeerDataChannelMsg whose request is structurally equal under the
		/// supplied comparer; otherwise false.
		/// </summary>
		public bool Equals(object obj, System.Collections.IEqualityComparer comp)
		{
			if (this != null)
			{
				PeerDataChannelMsg peerDataChannelMsg = obj as PeerDataChannelMsg;
				if (peerDataChannelMsg != null)
				{
					PeerDataChannelMsg peerDataChannelMsg2 = this;
					PeerDataChannelMsg peerDataChannelMsg3 = peerDataChannelMsg;
					TransferRequest thisItem = peerDataChannelMsg2.item;
					TransferRequest otherItem = peerDataChannelMsg3.item;
					return thisItem.Equals((object)otherItem, comp);
				}

				return false;
			}

			return !(obj != null);
		}

		public bool Equals(PeerDataChannelMsg obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					PeerDataChannelMsg peerDataChannelMsg = this;
					PeerDataChannelMsg peerDataChannelMsg2 = obj;
					// Uses TransferRequest.Equals with no comparer, unlike the structural overload
					// above.
					return peerDataChannelMsg.item.Equals(peerDataChannelMsg2.item);
				}

				return false;
			}

			return !(obj != null);
		}

		public sealed override bool Equals(object obj)
		{
			PeerDataChannelMsg peerDataChannelMsg = obj as PeerDataChannelMsg;
			if (peerDataChannelMsg == null)
			{
				return false;
			}

			return Equals(peerDataChannelMsg);
		}
	}

	[Serializable]
	[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
	public partial class NetworkStream : IStream
	{
		internal TransferRequest transferRequest;

		internal Peer peer;

		/// <summary>
		/// The channel that Close shuts down and that the send helpers write to.
		/// </summary>
		internal WebRTC.RTCDataChannelBase dc;

		/// <summary>
		/// Read and written through Position with no bounds check against size.
		/// </summary>
		internal long position;

		internal long size;

		/// <summary>
		/// Cleared to zero by ResetWrittenSoFar, but only after a flush-response waiter has
		/// completed.
		/// </summary>
		internal long writtenSoFar;

		/// <summary>
		/// Raised by MessageRouter for string payloads, with onBinMessageEvent raised for byte
		/// arrays.
		/// </summary>
		internal FSharpEvent<string> onStrMessageEvent;

		internal FSharpEvent<byte[]> onBinMessageEvent;

		internal IEvent<FSharpHandler<NetworkEvent>, NetworkEvent> events;

		public IEvent<FSharpHandler<NetworkEvent>, NetworkEvent> Events => events;

		/// <summary>
		/// Delay defers creating FlushAsyncBody's work until the async starts, and each start
		/// invokes it again.
		/// </summary>
		public override FSharpAsync<Unit> FlushAsync()
		{
			return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay((Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit,
				Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>)(object)new FlushAsyncBody(this));
		}

		public override long Length => size;

		/// <summary>
		/// The new length v is captured with the stream; nothing happens until the returned async
		/// is started.
		/// </summary>
		public override FSharpAsync<Unit> SetLengthAsync(long v)
		{
			return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay((Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit,
				Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>)(object)new ace(this, v));
		}

		public override long Position
		{
			get
			{
				return position;
			}
			set
			{
				position = value;
			}
		}

		/// <summary>
		/// Buffer, offset and count are captured as given and are only used once the async runs.
		/// </summary>
		public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count)
		{
			return
				Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay((Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit,
					Microsoft.FSharp.Control.FSharpAsync<int>>)(object)new acv(this, buffer, offset, count));
		}

		/// <summary>
		/// Because of Delay, AsyncWrite is called only when the async starts, and again on every
		/// start.
		/// </summary>
		public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count)
		{
			return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay((Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit,
				Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>)(object)new WriteAsyncBody(this, buffer, offset, count));
		}

		/// <summary>
		/// The channel is closed before the console line is written, so if dc.Close throws,
		/// "Closed" is never printed.
		/// </summary>
		public override void Close()
		{
			dc.Close();
			Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>
			printfFormat = new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit,
				Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("Closed");
			Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter(Console.Out, printfFormat);
		}
	}

	/// <summary>
	/// Dispatches incoming messages by runtime type: byte[] goes to the binary event and string to
	/// the text event. Any other payload, including null, is dropped silently and returns unit.
	/// </summary>
	[Serializable]
	internal sealed class MessageRouter : Microsoft.FSharp.Core.FSharpFunc<object, Microsoft.FSharp.Core.Unit>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public NetworkStream @this;

		internal MessageRouter(NetworkStream @this) { this.@this = @this; }

		public override Unit Invoke(object msg)
		{
			if (!(msg is byte[] arg))
			{
				if (!(msg is string arg2))
				{
					return null;
				}

				@this.onStrMessageEvent.Trigger(arg2);
				return null;
			}

			@this.onBinMessageEvent.Trigger(arg);
			return null;
		}
	}

	/// <summary>
	/// Sends raw bytes through SendPeerBinary on the channel captured at construction time.
	/// </summary>
	[Serializable]
	internal sealed class SendBinaryFunc : Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public WebRTC.RTCDataChannelBase objectArg;

		[System.Diagnostics.DebuggerNonUserCode]
		internal SendBinaryFunc(WebRTC.RTCDataChannelBase objectArg)
		{
			this.objectArg = objectArg;
		}

		public override FSharpAsync<Unit> Invoke(byte[] bytes)
		{
			return objectArg.SendPeerBinary(bytes);
		}
	}

	[Serializable]
	internal sealed class SendBase64Func :
	Microsoft.FSharp.Core.FSharpFunc<byte[], Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		public NetworkStream @this;

		internal SendBase64Func(NetworkStream @this) { this.@this = @this; }

		public override FSharpAsync<Unit> Invoke(byte[] bytes)
		{
			return @this.dc.SendMsg(Shared.Security.ToURIBase64(bytes));
		}
	}

	[Serializable]
	internal sealed class ParseControlMessage : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpOption<object>>
	{
		internal static readonly ParseControlMessage @delegate = new ParseControlMessage();

		[System.Diagnostics.DebuggerNonUserCode]
		internal ParseControlMessage()
		{
		}

		public override FSharpOption<object> Invoke(string msg)
		{
			// A message without a leading '!' gives None; for "!{...}" only the text after the '!'
			// is decoded as JSON. A null msg throws at StartsWith.
			if (msg.StartsWith('!'))
			{
				FSharpResult<object, string> fSharpResult;
				string json = msg.Substring(1);
				// A null case strategy means None, so the decoder keeps its default naming, while
				// Config.extra supplies additional coders.
				FSharpOption<Thoth.Json.Net.CaseStrategy> camelCase = null;
				FSharpOption<Thoth.Json.Net.ExtraCoders> extra = FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra);
				fSharpResult = Thoth.Json.Net.Decode.fromString(Thoth.Json.Net.Decode.Auto.generateDecoder<object>(camelCase, extra), json);
				bool flag;
				// Tag 1 is the Error case of FSharpResult, so a decode failure gives None instead
				// of throwing.
				if (fSharpResult.Tag == 1)
				{
					flag = true;
				}
				else
				{
					flag = false;
				}

				if (!flag)
				{
					return FSharpOption<object>.Some(fSharpResult.ResultValue);
				}

				return null;
			}

			return null;
		}
	}

	[Serializable]
	internal sealed class IdentityUnit : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>
	{
		internal static readonly IdentityUnit @delegate = new IdentityUnit();

		[System.Diagnostics.DebuggerNonUserCode]
		internal IdentityUnit()
		{
		}

		public override Unit Invoke(Unit x)
		{
			return x;
		}
	}

	[Serializable]
	internal sealed partial class ResetWrittenSoFar : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		public NetworkStream @this;

		internal ResetWrittenSoFar(NetworkStream @this) { this.@this = @this; }

		/// <summary>
		/// Resets the counter synchronously when invoked, then returns an already completed async.
		/// </summary>
		public override FSharpAsync<Unit> Invoke(Unit unit)
		{
			@this.writtenSoFar = 0L;
			return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
		}
	}

	/// <summary>
	/// Bind runs computation first and hands its unit result to binder; binder never runs if
	/// computation fails or is cancelled.
	/// </summary>
	[Serializable]
	internal sealed class BindResetAfterFlushResponse :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>,
		Microsoft.FSharp.Control.AsyncReturn>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpAsync<Unit> computation;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

		[System.Diagnostics.DebuggerNonUserCode]
		internal BindResetAfterFlushResponse(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
		{
			this.computation = computation;
			this.binder = binder;
		}

		public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
		{
			return
				Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(ctxt, computation, binder);
		}
	}

	[Serializable]
	internal sealed partial class AwaitFlushResponseThenReset :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		public NetworkStream @this;

		public FSharpAsync<object> waitForFlushResponse;

		internal AwaitFlushResponseThenReset(NetworkStream @this, FSharpAsync<object> waitForFlushResponse) { this.@this = @this; this.waitForFlushResponse = waitForFlushResponse; }

		/// <summary>
		/// Discards the waiter's object result. writtenSoFar is reset only after the waiter
		/// completes, so a waiter that fails or never finishes leaves the counter unchanged.
		/// </summary>
		public override FSharpAsync<Unit> Invoke(Unit unit)
		{
			FSharpAsync<Unit> computation =
				Microsoft.FSharp.Control.FSharpAsync.Ignore(waitForFlushResponse);
			FSharpFunc<Unit, FSharpAsync<Unit>> binder = new ResetWrittenSoFar(@this);
			return
				Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync(new BindResetAfterFlushResponse(computation, binder));
		}
	}

	[Serializable]
	internal sealed class BindAfterSend :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>,
		Microsoft.FSharp.Control.AsyncReturn>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpAsync<Unit> computation;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

		[System.Diagnostics.DebuggerNonUserCode]
		internal BindAfterSend(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
		{
			this.computation = computation;
			this.binder = binder;
		}

		public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
		{
			return
				Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(ctxt, computation, binder);
		}
	}

	/// <summary>
	/// Receives an already obtained flush-response waiter, then sends tBuf and awaits that waiter,
	/// in that order.
	/// </summary>
	[Serializable]
	internal sealed class SendThenAwaitFlushResponse :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsync<object>, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		public NetworkStream @this;

		public byte[] tBuf;

		public FSharpFunc<byte[], FSharpAsync<Unit>> send;

		internal SendThenAwaitFlushResponse(NetworkStream @this, byte[] tBuf, FSharpFunc<byte[], FSharpAsync<Unit>> send) { this.@this = @this; this.tBuf = tBuf; this.send = send; }

		public override FSharpAsync<Unit> Invoke(FSharpAsync<object> waitForFlushResponse)
		{
			// The send is started before the waiter is awaited, and the reset is chained after
			// both through AwaitFlushResponseThenReset.
			FSharpAsync<Unit> computation = send.Invoke(tBuf);
			FSharpFunc<Unit, FSharpAsync<Unit>> binder = new AwaitFlushResponseThenReset(@this, waitForFlushResponse);
			return
				Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync(new BindAfterSend(computation, binder));
		}
	}

	/// <summary>
	/// Runs the outer computation to obtain the waiter, then passes it to binder. This means the
	/// waiter exists before binder starts, which is before SendThenAwaitFlushResponse sends
	/// anything.
	/// </summary>
	[Serializable]
	internal sealed class BindFlushResponseWaiter :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit>,
		Microsoft.FSharp.Control.AsyncReturn>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpAsync<FSharpAsync<object>> computation;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public FSharpFunc<FSharpAsync<object>, FSharpAsync<Unit>> binder;

		[System.Diagnostics.DebuggerNonUserCode]
		internal BindFlushResponseWaiter(FSharpAsync<FSharpAsync<object>> computation, FSharpFunc<FSharpAsync<object>, FSharpAsync<Unit>> binder)
		{
			this.computation = computation;
			this.binder = binder;
		}

		public override Microsoft.FSharp.Control.AsyncReturn Invoke(Microsoft.FSharp.Control.AsyncActivation<Microsoft.FSharp.Core.Unit> ctxt)
		{
			return
				Microsoft.FSharp.Control.AsyncPrimitives.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<object>>(ctxt, computation, binder);
		}
	}

	[Serializable]
	internal sealed partial class FlushAsyncBody :
	Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
	{
		public NetworkStream @this;

		internal FlushAsyncBody(NetworkStream @this) { this.@this = @this; }
	}

	/// <summary>
	/// Wraps the Task returned by AsyncWrite with AwaitTask, so a fault or cancellation of that
	/// task surfaces when this async is awaited.
	/// </summary>
	[Serializable]
	internal sealed class WriteAsyncBody(NetworkStream @this, byte[] buffer, int offset, int count) : FSharpFunc<Unit, FSharpAsync<Unit>>
	{
		public override FSharpAsync<Unit> Invoke(Unit unit) => FSharpAsync.AwaitTask(@this.AsyncWrite(buffer, offset, count));
	}
}
