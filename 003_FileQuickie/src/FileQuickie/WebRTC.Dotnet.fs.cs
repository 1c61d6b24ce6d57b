/*
 * Adapts two WebRTC back ends to the shared IRTCPeerConnection and RTCDataChannelBase contracts:
 * the NDRTC classes drive a native library through P/Invoke and callback delegates, and the DRTC
 * classes wrap SIPSorcery objects. Each connection turns back-end events into calls of the F#
 * function fields the caller assigns, and each data channel forwards open, close, message and
 * low-buffer events through its base class handlers. Work is exposed as F# Async values built with
 * the Delay, Bind and FromContinuations helpers, so most of it runs only when the Async is
 * started. The native connection owns a list of its channels and records in a MainCreator which
 * side made the channel labelled "main".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WebRTC;
using RTCSdpType = Shared.RTC.RTCSdpType;
using RTCSessionDescription = Shared.RTC.RTCSessionDescription;
using Sip = SIPSorcery.Net;

namespace FileQuickie
{
	public static partial class WebRTCImplementation
	{
		/// <summary>
		/// Defers the generator: nothing runs until the returned Async is started, and each start
		/// calls the generator again, so side effects inside it repeat on every run.
		/// </summary>
		static FSharpAsync<T> Delay<T>(Func<FSharpAsync<T>> generator) =>
			ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<T>>(_ => generator()));

		/// <summary>
		/// Runs computation, then passes its result to binder and continues with the Async that
		/// binder returns; a failure in computation skips binder.
		/// </summary>
		static FSharpAsync<TResult> Bind<T, TResult>(FSharpAsync<T> computation, Func<T, FSharpAsync<TResult>> binder) =>
			ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(computation, FuncConvert.FromFunc(binder));

		/// <summary>
		/// Adapts Async.FromContinuations to a two-argument callback: start receives the success
		/// and error continuations, and the cancellation continuation goes unused, so the resulting
		/// Async ends only through one of those two calls.
		/// </summary>
		static FSharpAsync<T> FromContinuations<T>(Action<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>> start) =>
			FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(
				continuations => start(continuations.Item1, continuations.Item2)));

		/// <summary>
		/// Shares one run of a among all who await the returned Async. The first start flips state
		/// from 0 to 1 and launches a, whose outcome lands in tcs; every start, first or later,
		/// then awaits tcs.Task. Example: two awaiters start it at once, CompareExchange lets
		/// exactly one of them launch a, and both get the same value or the same exception. Nothing
		/// runs until the first start.
		/// </summary>
		public static FSharpAsync<T> cache<T>(FSharpAsync<T> a)
		{
			var tcs = new TaskCompletionSource<T>();
			var state = 0;
			return Delay(() =>
			{
				FSharpAsync<Unit> computation1;
				if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
				{
					// Success, failure and cancellation of a each complete tcs in the matching
					// way, so every awaiter sees how a ended.
					FSharpAsync.StartWithContinuations(a,
						FuncConvert.FromAction<T>(res => tcs.SetResult(res)),
						FuncConvert.FromAction<Exception>(ex => tcs.SetException(ex)),
						FuncConvert.FromAction<OperationCanceledException>(_arg1 => tcs.SetCanceled()),
						null);
					computation1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
				}
				else
				{
					computation1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
				}
				// Awaiting the task rather than a itself is what keeps a from running more than
				// once.
				var computation2 = Delay(() => FSharpAsync.AwaitTask(tcs.Task));
				return Bind(computation1, unitVar0 => computation2);
			});
		}

		/// <summary>
		/// Three-case value with one singleton per case, told apart only by _tag (0 NoMain, 1
		/// CreatedMain, 2 ReceivedMain); equality, hashing and ordering all read the tag alone.
		/// </summary>
		[Serializable]
		public sealed class MainCreator :
			IEquatable<MainCreator>,
			IStructuralEquatable,
			IComparable<MainCreator>,
			IComparable,
			IStructuralComparable
		{
			readonly int _tag;
			internal MainCreator(int _tag) => this._tag = _tag;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public static MainCreator NoMain => _unique_NoMain;

			internal static readonly MainCreator _unique_NoMain = new MainCreator(0);

			public bool IsNoMain => Tag == 0;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public static MainCreator CreatedMain => _unique_CreatedMain;

			internal static readonly MainCreator _unique_CreatedMain = new MainCreator(1);

			public bool IsCreatedMain => Tag == 1;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public static MainCreator ReceivedMain => _unique_ReceivedMain;

			internal static readonly MainCreator _unique_ReceivedMain = new MainCreator(2);

			public bool IsReceivedMain => Tag == 2;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public int Tag => _tag;

			// "%+A" would call this again: the class carries no F# union metadata.
			public override string ToString() => new[] { "NoMain", "CreatedMain", "ReceivedMain" }[_tag];

			/// <summary>
			/// Orders by tag difference, so CreatedMain.CompareTo(NoMain) is 1 - 0 = 1 and
			/// NoMain.CompareTo(ReceivedMain) is 0 - 2 = -2; any instance sorts after null.
			/// </summary>
			public int CompareTo(MainCreator obj) => obj == null ? 1 : _tag - obj._tag;
			/// <summary>
			/// The cast throws InvalidCastException for an object of another type.
			/// </summary>
			public int CompareTo(object obj) => this.CompareTo((MainCreator)obj);

			/// <summary>
			/// The comparer is not used; the result matches CompareTo(MainCreator).
			/// </summary>
			public int CompareTo(object obj, IComparer comp)
			{
				var other = (MainCreator)obj;
				return other == null ? 1 : _tag - other._tag;
			}

			/// <summary>
			/// The hash is the tag itself, so equal cases hash alike whatever comparer is passed.
			/// </summary>
			public int GetHashCode(IEqualityComparer comp) => _tag;

			public sealed override int GetHashCode() => this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
			/// <summary>
			/// Null and objects of another type compare unequal rather than throwing.
			/// </summary>
			public bool Equals(object obj, IEqualityComparer comp) => obj is MainCreator other && this._tag == other._tag;

			public bool Equals(MainCreator obj) => obj != null && this._tag == obj._tag;

			public sealed override bool Equals(object obj) => obj is MainCreator other && this.Equals(other);
		}

		[Serializable]
		public unsafe partial class NDRTCDataChannel : RTCDataChannelBase
		{
			/// <summary>
			/// Owning connection, needed so Destroy can remove this channel from its list and have
			/// the native channel deleted.
			/// </summary>
			internal NDRTCPeerConnection pc;
			/// <summary>
			/// Native channel handle, from createDataChannel or from the on_datachannel callback;
			/// every native call on this channel passes it.
			/// </summary>
			internal void* dcPtr;
			/// <summary>
			/// Set by the first Destroy, so later calls do nothing and callbacks are unregistered
			/// only once.
			/// </summary>
			internal bool destroyed;
			internal WebRTCNative.dc_on_state_change onStateChange;
			internal WebRTCNative.dc_on_message onMessage;
			internal WebRTCNative.dc_on_ba_change onBufferedAmountChange;
			/// <summary>
			/// Registration handle returned by registerDCCallbacks, kept because
			/// unRegisterDCCallbacks needs it back.
			/// </summary>
			internal void* cbPtr;

			/// <summary>
			/// The delegates are kept in fields because the native side holds only their function
			/// pointers.
			/// </summary>
			public NDRTCDataChannel(NDRTCPeerConnection pc, void* dcPtr) : base(FuncConvert.FromAction<object>(_ => { }))
			{
				this.pc = pc;
				this.dcPtr = dcPtr;
				onStateChange = HandleStateChange;
				onMessage = HandleMessage;
				onBufferedAmountChange = HandleBufferedAmountChange;
				// Registration comes last, after all three delegate fields are set; the returned
				// handle is kept for Destroy.
				cbPtr = WebRTCNative.registerDCCallbacks(dcPtr, onStateChange, onMessage, onBufferedAmountChange);
			}

			/// <summary>Strings go as UTF-8 text messages, byte arrays as binary ones.</summary>
			public override void Send(object o)
			{
				// A byte array goes as is, flagged binary; anything else is cast to string and
				// UTF-8 encoded, so another type fails at the cast. Example: "hi" goes as its 2
				// UTF-8 bytes with isBinary false.
				byte[] bytes = o as byte[] ?? Encoding.UTF8.GetBytes((string)o);
				// The length travels as IntPtr to match the native size_t; the library copies the
				// data, so the array need not outlive the call.
				WebRTCNative.sendDC(this.dcPtr, o is byte[], bytes, (IntPtr)bytes.Length);
			}

			/// <summary>
			/// Deletes the native channel through the connection handle; in this code it is called
			/// only from the connection's DeleteDC, after the channel has left the list.
			/// </summary>
			public void Delete(void* pcPtr)
			{
				WebRTCNative.deleteDC(pcPtr, this.dcPtr);
			}

			public override void Destroy()
			{
				if (this.destroyed) { return; }
				else
				{
					this.destroyed = true;
					// Callbacks are unregistered before the native channel is deleted, so the
					// library holds no pointers to this object's delegates once the channel is
					// gone.
					WebRTCNative.unRegisterDCCallbacks(this.dcPtr, this.cbPtr);
					// The connection deletes the native channel only if this channel is still in
					// its list, which also prevents a second native delete.
					this.pc.DeleteDC(this);
				}
			}
			/// <summary>
			/// Closes the native channel, then releases it through Destroy, so calling Close and
			/// later Destroy deletes it only once.
			/// </summary>
			public override void Close()
			{
				WebRTCNative.closeDC(this.dcPtr);
				Destroy();
			}
			public override RTCDataChannelState ReadyState
			{
				get
				{
					RTCDataChannelState r;
					// Maps the native codes 0 to 3 in order; any other code reads as Closed.
					switch (WebRTCNative.getDCReadyState(this.dcPtr))
					{
						case 0:
							r = RTCDataChannelState.Connecting;
							break;
						case 1:
							r = RTCDataChannelState.Open;
							break;
						case 2:
							r = RTCDataChannelState.Closing;
							break;
						case 3:
							r = RTCDataChannelState.Closed;
							break;
						default:
							r = RTCDataChannelState.Closed;
							break;
					}
					var res = r;
					// Every read of the state also writes a line to standard output.
					PrintfFormat<FSharpFunc<RTCDataChannelState, Unit>, TextWriter, Unit, Unit, RTCDataChannelState> clo = new PrintfFormat<FSharpFunc<RTCDataChannelState, Unit>, TextWriter, Unit, Unit, RTCDataChannelState>("Ready state is: %A");
					var clo1 = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<RTCDataChannelState, Unit>>(Console.Out, clo);
					clo1.Invoke(res);
					return res;
				}
			}
			public override string Label
			{
				get
				{
					// The returned text is owned by the library, so it is copied into a managed
					// string at once.
					return Marshal.PtrToStringAnsi(WebRTCNative.getDCLabel(this.dcPtr));
				}
			}

			/// <summary>
			/// Only codes 1 (open) and 3 (closed) raise events; 0 and 2 are ignored.
			/// </summary>
			void HandleStateChange(int state)
			{
				if (state == 1)
				{
					OnOpen.Invoke(null);
				}
				else if (state == 3)
				{
					OnClose.Invoke(null);
				}
			}

			/// <summary>
			/// The native data is valid only during this call, so it is copied into a managed array
			/// or string before OnMessage runs. Example: isBinary false and size 5 read exactly
			/// five bytes as UTF-8, with no NUL terminator needed.
			/// </summary>
			void HandleMessage(bool isBinary, IntPtr ptr, IntPtr size)
			{
				int length = (int)size;
				object message;
				if (isBinary)
				{
					byte[] buffer = new byte[length];
					Marshal.Copy(ptr, buffer, 0, length);
					message = buffer;
				}
				else
				{
					message = Marshal.PtrToStringUTF8(ptr, length);
				}
				OnMessage.Invoke(message);
			}

			/// <summary>
			/// Raises OnBufferedAmountLow whenever the unsent amount is at most one chunk; since
			/// the native side reports after every send, a sender waiting on this event hears it
			/// again each time the buffer is that low. Example: left equal to Config.chunkSize
			/// fires it, one byte more does not.
			/// </summary>
			void HandleBufferedAmountChange(ulong left, ulong sent)
			{
				if (left <= (ulong)Config.chunkSize)
				{
					OnBufferedAmountLow.Invoke(null);
				}
			}
		}

		[Serializable]
		public unsafe partial class NDRTCPeerConnection : IRTCPeerConnection
		{
			internal WebRTCNative.on_ice_candidate onIceCandidate;
			internal WebRTCNative.on_connection_state_change onConnectionState;
			internal WebRTCNative.on_datachannel onDatachannel;
			/// <summary>
			/// Native connection handle; every native call of this class, and each owned channel's
			/// Delete, passes it.
			/// </summary>
			internal void* pco;
			/// <summary>
			/// Channels this connection owns, whether created here or received; DeleteDC deletes
			/// natively only channels found here.
			/// </summary>
			internal List<NDRTCDataChannel> dataChannels;
			/// <summary>
			/// Records whether the channel labelled "main" was made here (CreatedMain) or by the
			/// other side (ReceivedMain); it stays NoMain until either happens.
			/// </summary>
			internal MainCreator mainCreator;
			/// <summary>
			/// Handlers the caller assigns through the interface properties; they start as no-ops,
			/// so native events arriving before assignment are dropped.
			/// </summary>
			internal FSharpFunc<Unit, Unit> connectionStateChanged;
			internal FSharpFunc<RTCDataChannelBase, Unit> dataChannelOpened;
			internal FSharpFunc<RTCPeerConnectionIceEvent, Unit> iceCandidateFound;
			internal FSharpAsync<Unit> iceGathered;

			public NDRTCPeerConnection()
			{
				dataChannels = new List<NDRTCDataChannel>();
				mainCreator = MainCreator.NoMain;
				connectionStateChanged = FuncConvert.FromAction<Unit>(_ => { });
				dataChannelOpened = FuncConvert.FromAction<RTCDataChannelBase>(_ => { });
				iceCandidateFound = FuncConvert.FromAction<RTCPeerConnectionIceEvent>(_ => { });
				// The native layer reports no gathering state, so gathering counts as done.
				iceGathered = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
				pco = WebRTCNative.createPeerConnection();
				// The handler delegates are stored in fields before registration, so the function
				// pointers the native side keeps stay valid while this object lives.
				onIceCandidate = HandleIceCandidate;
				onConnectionState = HandleConnectionStateChange;
				onDatachannel = HandleDataChannel;
				WebRTCNative.registerPCCallbacks(pco, onIceCandidate, onConnectionState, onDatachannel);
			}

			internal List<NDRTCDataChannel> dcs => this.dataChannels;
			public MainCreator main
			{
				get => mainCreator;
				set => mainCreator = value;
			}
			/// <summary>
			/// Removal from the list decides whether the native delete happens, so deleting the
			/// same channel twice reaches the library only once.
			/// </summary>
			public void DeleteDC(NDRTCDataChannel dc)
			{
				if (this.dcs.Remove(dc))
				{
					dc.Delete(this.pco);
				}
			}

			/// <summary>
			/// The candidate is added when the returned Async runs, not when this method is called.
			/// </summary>
			FSharpAsync<Unit> IRTCPeerConnection.AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex, FSharpOption<string> usernameFragment)
			{
				return Delay(() =>
				{
					WebRTCNative.addIceCandidate(this.pco, candidate, sdpMid, sdpMLineIndex);
					return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
				});
			}

			/// <summary>
			/// Resolves when the library calls back with an SDP string, wrapped as an answer, and
			/// fails with a generic exception when it calls the failure delegate instead.
			/// </summary>
			FSharpAsync<RTCSessionDescription> IRTCPeerConnection.CreateAnswer()
			{
				return Delay(() =>
				{
					// These locals make both callback delegates reachable from the continuation
					// below; otherwise the collector could reclaim them while the library still
					// holds their pointers and has not yet called back.
					WebRTCNative.success_sdp keepAliveSuccess = null;
					WebRTCNative.failure_sdp keepAliveFailure = null;
					var computation = FromContinuations<RTCSessionDescription>((success, error) =>
					{
						WebRTCNative.success_sdp success_sdp = sdp => success.Invoke(new RTCSessionDescription(RTCSdpType.Answer, Marshal.PtrToStringAnsi(sdp)));
						WebRTCNative.failure_sdp failure_sdp = () => error.Invoke(new Exception("Something went wrong"));
						keepAliveSuccess = success_sdp;
						keepAliveFailure = failure_sdp;
						WebRTCNative.createAnswer(this.pco, success_sdp, failure_sdp);
					});
					// GC.KeepAlive runs only after the answer arrives, which is what stretches the
					// delegates' lifetime up to the callback.
					return Bind(computation, res =>
					{
						GC.KeepAlive(keepAliveSuccess);
						GC.KeepAlive(keepAliveFailure);
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(res);
					});
				});
			}

			FSharpAsync<RTCDataChannelBase> IRTCPeerConnection.CreateDataChannel(string label, bool ordered)
			{
				return Delay(() =>
				{
					// Logs the MainCreator value as it stands before this channel can change it.
					PrintfFormat<FSharpFunc<MainCreator, Unit>, TextWriter, Unit, Unit, MainCreator> clo = new PrintfFormat<FSharpFunc<MainCreator, Unit>, TextWriter, Unit, Unit, MainCreator>("%A is creating a datachannel");
					var clo1 = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<MainCreator, Unit>>(Console.Out, clo);
					clo1.Invoke(this.main);
					// The native channel is wrapped, which registers its callbacks; the label
					// tested next is read back from the native channel rather than taken from the
					// argument.
					void* dcPtr = WebRTCNative.createDataChannel(this.pco, label, ordered);
					var dc = new NDRTCDataChannel(this, dcPtr);
					FSharpAsync<Unit> computation1;
					if (string.Equals(dc.Label, "main"))
					{
						this.main = MainCreator.CreatedMain;
						computation1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
					}
					else
					{
						computation1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
					}
					// The list add runs after the main check, so the channel is owned before the
					// caller receives it.
					var computation2 = Delay(() =>
					{
						this.dcs.Add(dc);
						RTCDataChannelBase value = dc;
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(value);
					});
					return Bind(computation1, unitVar0 => computation2);
				});
			}

			FSharpAsync<RTCSessionDescription> IRTCPeerConnection.CreateOffer()
			{
				// Same callback and keep-alive pattern as CreateAnswer, with the SDP wrapped as an
				// offer.
				return Delay(() =>
				{
					WebRTCNative.success_sdp keepAliveSuccess = null;
					WebRTCNative.failure_sdp keepAliveFailure = null;
					var computation = FromContinuations<RTCSessionDescription>((success, error) =>
					{
						WebRTCNative.success_sdp success_sdp = sdp => success.Invoke(new RTCSessionDescription(RTCSdpType.Offer, Marshal.PtrToStringAnsi(sdp)));
						WebRTCNative.failure_sdp failure_sdp = () => error.Invoke(new Exception("Something went creating the offer"));
						keepAliveSuccess = success_sdp;
						keepAliveFailure = failure_sdp;
						WebRTCNative.createOffer(this.pco, success_sdp, failure_sdp);
					});
					return Bind(computation, res =>
					{
						GC.KeepAlive(keepAliveSuccess);
						GC.KeepAlive(keepAliveFailure);
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(res);
					});
				});
			}
			FSharpFunc<Unit, Unit> IRTCPeerConnection.OnConnectionStateChange
			{
				get => connectionStateChanged;
				set => connectionStateChanged = value;
			}
			FSharpFunc<RTCDataChannelBase, Unit> IRTCPeerConnection.OnDataChannel
			{
				get => dataChannelOpened;
				set => dataChannelOpened = value;
			}
			FSharpFunc<RTCPeerConnectionIceEvent, Unit> IRTCPeerConnection.OnIceCandidate
			{
				get => iceCandidateFound;
				set => iceCandidateFound = value;
			}
			FSharpAsync<Unit> IRTCPeerConnection.SetLocalDescription(RTCSessionDescription arg1)
			{
				// Completes when the library calls the success delegate and fails on the failure
				// delegate; both are kept alive as in CreateAnswer.
				return Delay(() =>
				{
					WebRTCNative.success_set_sdp keepAliveSuccess = null;
					WebRTCNative.failure_set_sdp keepAliveFailure = null;
					var computation1 = FromContinuations<Unit>((success, error) =>
					{
						WebRTCNative.success_set_sdp success_set_sdp = () => success.Invoke(null);
						WebRTCNative.failure_set_sdp failure_set_sdp = () => error.Invoke(new Exception("Something went wrong setting the local description"));
						keepAliveSuccess = success_set_sdp;
						keepAliveFailure = failure_set_sdp;
						// The SDP type goes as a flag, true for an offer and false for every other
						// type; a C# bool marshals by default as a 4-byte 0 or 1, matching the int
						// parameter.
						WebRTCNative.setLocalDescription(this.pco,
						   arg1.Type
						   .Equals(RTCSdpType.Offer, LanguagePrimitives.GenericEqualityComparer), arg1.SDP, success_set_sdp, failure_set_sdp);
					});
					return Bind(computation1, res =>
					{
						GC.KeepAlive(keepAliveSuccess);
						GC.KeepAlive(keepAliveFailure);
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(res);
					});
				});
			}
			FSharpAsync<Unit> IRTCPeerConnection.SetRemoteDescription(RTCSessionDescription arg1)
			{
				// Same pattern as SetLocalDescription, applied to the remote description.
				return Delay(() =>
				{
					WebRTCNative.success_set_sdp keepAliveSuccess = null;
					WebRTCNative.failure_set_sdp keepAliveFailure = null;
					var computation1 = FromContinuations<Unit>((success, error) =>
					{
						WebRTCNative.success_set_sdp success_set_sdp = () => success.Invoke(null);
						WebRTCNative.failure_set_sdp failure_set_sdp = () => error.Invoke(new Exception("Something went wrong setting the remote description"));
						keepAliveSuccess = success_set_sdp;
						keepAliveFailure = failure_set_sdp;
						WebRTCNative.setRemoteDescription(this.pco,
						   arg1.Type
						   .Equals(RTCSdpType.Offer, LanguagePrimitives.GenericEqualityComparer), arg1.SDP, success_set_sdp, failure_set_sdp);
					});
					return Bind(computation1, res =>
					{
						GC.KeepAlive(keepAliveSuccess);
						GC.KeepAlive(keepAliveFailure);
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(res);
					});
				});
			}
			FSharpAsync<Unit> IRTCPeerConnection.IceGathered => iceGathered;
			/// <summary>
			/// Always reports Stable; the native layer is not asked.
			/// </summary>
			RTCSignalingState IRTCPeerConnection.SignalingState => RTCSignalingState.Stable;

			/// <summary>
			/// sdpMid and candidate are copied into managed strings before the handler runs, and
			/// the int line index becomes the candidate's uint index.
			/// </summary>
			void HandleIceCandidate(IntPtr sdpMidPtr, int sdpMidIndex, IntPtr candidatePtr)
			{
				string sdpMid = Marshal.PtrToStringAnsi(sdpMidPtr);
				string candidate = Marshal.PtrToStringAnsi(candidatePtr);
				Console.WriteLine("Received Ice Candidate: " + candidate);
				iceCandidateFound.Invoke(new RTCPeerConnectionIceEvent(FSharpOption<RTCIceCandidate>.Some(new RTCIceCandidate(candidate, FSharpOption<string>.Some(sdpMid), FSharpOption<uint>.Some((uint)sdpMidIndex))), null));
			}

			void HandleConnectionStateChange()
			{
				Console.WriteLine("Connection state changed");
				connectionStateChanged.Invoke(null);
			}

			/// <summary>
			/// A channel opened by the other side is wrapped, marked ReceivedMain when labelled
			/// "main", and added to the list before the handler sees it, so a handler that destroys
			/// it at once still triggers the native delete.
			/// </summary>
			void HandleDataChannel(void* dcPtr)
			{
				Console.WriteLine("Received Datachannel");
				var dc = new NDRTCDataChannel(this, dcPtr);
				if (string.Equals(dc.Label, "main"))
				{
					this.main = MainCreator.ReceivedMain;
				}
				this.dcs.Add(dc);
				dataChannelOpened.Invoke(dc);
			}
		}

		[Serializable]
		public partial class DRTCDataChannel : RTCDataChannelBase
		{
			/// <summary>
			/// SIPSorcery channel this object wraps; the constructor forwards its message, open,
			/// error and close events to the base class handlers.
			/// </summary>
			internal Sip.RTCDataChannel dataChannel;

			public DRTCDataChannel(FSharpFunc<object, Unit> onMessage, Sip.RTCDataChannel dataChannel) : base(onMessage)
			{
				this.dataChannel = dataChannel;
				dataChannel.onmessage += HandleMessage;
				dataChannel.onopen += HandleOpen;
				dataChannel.onerror += HandleError;
				dataChannel.onclose += HandleClose;
			}

			/// <summary>
			/// Byte arrays go out as binary and strings as text; any other object throws
			/// MatchFailureException. After each send OnBufferedAmountLow is raised at once without
			/// looking at the channel's buffer, so a sender paced by that event sends its next
			/// piece straight away.
			/// </summary>
			public override void Send(object o)
			{
				switch (o)
				{
					case byte[] bytes:
						dataChannel.send(bytes);
						break;
					case string text:
						dataChannel.send(text);
						break;
					default:
						throw new MatchFailureException("C:\\Users\\dev\\source\\repos\\SAFEFileQuickie\\src\\Library\\WebRTC.Dotnet.fs", 349, 13);
				}
				OnBufferedAmountLow.Invoke(null);
			}
			/// <summary>
			/// Only closes the SIPSorcery channel; Destroy does nothing, since there is no owning
			/// list to leave.
			/// </summary>
			public override void Close()
			{
				dataChannel.close();
			}
			public override RTCDataChannelState ReadyState
			{
				get
				{
					// The four SIPSorcery states map one to one; any other value throws
					// MatchFailureException.
					switch (dataChannel.readyState)
					{
						case Sip.RTCDataChannelState.connecting:
							return RTCDataChannelState.Connecting;
						case Sip.RTCDataChannelState.open:
							return RTCDataChannelState.Open;
						case Sip.RTCDataChannelState.closing:
							return RTCDataChannelState.Closing;
						case Sip.RTCDataChannelState.closed:
							return RTCDataChannelState.Closed;
						default:
							throw new MatchFailureException("C:\\Users\\dev\\source\\repos\\SAFEFileQuickie\\src\\Library\\WebRTC.Dotnet.fs", 360, 18);
					}
				}
			}
			public override string Label => dataChannel.label;

			public override void Destroy()
			{
			}

			/// <summary>
			/// Text payloads are decoded as UTF-8 and binary ones passed on as the received array;
			/// any other payload protocol throws MatchFailureException before OnMessage runs.
			/// </summary>
			void HandleMessage(Sip.RTCDataChannel _, Sip.DataChannelPayloadProtocols proto, byte[] message)
			{
				object data;
				switch (proto)
				{
					case Sip.DataChannelPayloadProtocols.WebRTC_String:
						data = Encoding.UTF8.GetString(message);
						break;
					case Sip.DataChannelPayloadProtocols.WebRTC_Binary:
						data = message;
						break;
					default:
						throw new MatchFailureException("C:\\Users\\dev\\source\\repos\\SAFEFileQuickie\\src\\Library\\WebRTC.Dotnet.fs", 329, 22);
				}
				OnMessage.Invoke(data);
			}

			void HandleOpen()
			{
				OnOpen.Invoke(null);
			}

			/// <summary>
			/// The SIPSorcery error text is wrapped in an Exception for OnError.
			/// </summary>
			void HandleError(string e)
			{
				OnError.Invoke(new Exception(e));
			}

			void HandleClose()
			{
				OnClose.Invoke(null);
			}
		}

		[Serializable]
		public partial class DRTCPeerConnection : IRTCPeerConnection
		{
			/// <summary>
			/// SIPSorcery connection created in the constructor; every interface call goes straight
			/// to it.
			/// </summary>
			internal Sip.RTCPeerConnection connection;
			internal FSharpFunc<RTCSessionDescription, Unit> answerSuccess;
			internal FSharpFunc<RTCSessionDescription, Unit> offerSuccess;
			internal FSharpFunc<Unit, Unit> connectionStateChanged;
			internal FSharpFunc<RTCDataChannelBase, Unit> dataChannelOpened;
			internal FSharpFunc<RTCPeerConnectionIceEvent, Unit> iceCandidateFound;
			internal FSharpAsync<Unit> iceGathered;

			public DRTCPeerConnection()
			{
				connectionStateChanged = FuncConvert.FromAction<Unit>(_ => { });
				dataChannelOpened = FuncConvert.FromAction<RTCDataChannelBase>(_ => { });
				iceCandidateFound = FuncConvert.FromAction<RTCPeerConnectionIceEvent>(_ => { });
				connection = new Sip.RTCPeerConnection();
				connection.onconnectionstatechange += HandleConnectionStateChange;
				connection.ondatachannel += HandleDataChannel;
				connection.onicecandidate += HandleIceCandidate;
				connection.onicecandidateerror += HandleIceCandidateError;
				connection.onnegotiationneeded += HandleNegotiationNeeded;
				// Through cache, the first await subscribes to gathering changes, or completes at
				// once if gathering is already complete, and every later await reuses that
				// outcome.
				iceGathered = cache(GatherIce());
			}

			internal FSharpFunc<RTCSessionDescription, Unit> AnswerSuccess
			{
				get => answerSuccess;
				set => answerSuccess = value;
			}
			internal FSharpFunc<RTCSessionDescription, Unit> OfferSuccess
			{
				get => offerSuccess;
				set => offerSuccess = value;
			}

			/// <summary>
			/// Unlike the native version, the candidate is added when this method is called and the
			/// returned Async does nothing. The cast to ushort keeps 0 to 65535 unchanged, and a
			/// None username fragment becomes null.
			/// </summary>
			FSharpAsync<Unit> IRTCPeerConnection.AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex, FSharpOption<string> usernameFragment)
			{
				var init = new Sip.RTCIceCandidateInit();
				init.candidate = candidate;
				init.sdpMid = sdpMid;
				init.sdpMLineIndex = (ushort)sdpMLineIndex;
				init.usernameFragment = OptionModule.ToObj(usernameFragment);
				connection.addIceCandidate(init);
				return Delay(() => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero());
			}

			FSharpAsync<RTCSessionDescription> IRTCPeerConnection.CreateAnswer()
			{
				return Delay(() =>
				{
					// The cast selects the RTPSession method that takes an address, here
					// IPAddress.Any; the raw text of the resulting SDP becomes the answer.
					Sip.SDP answer = ((Sip.RTPSession)connection).CreateAnswer(IPAddress.Any);
					var sessingDescription = new RTCSessionDescription(RTCSdpType.Answer, answer.RawString());
					return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(sessingDescription);
				});
			}

			FSharpAsync<RTCDataChannelBase> IRTCPeerConnection.CreateDataChannel(string label, bool ordered)
			{
				return Delay(() =>
				{
					var init = new Sip.RTCDataChannelInit();
					init.ordered = ordered;
					// Completes when SIPSorcery's channel task does, then wraps the channel;
					// unlike the native version, the channel joins no list and no MainCreator is
					// recorded.
					var computation = FSharpAsync.AwaitTask(connection.createDataChannel(label, init));
					return Bind(computation, dataChannel =>
					{
						PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<ushort?, Unit>>(Console.Out, new PrintfFormat<FSharpFunc<ushort?, Unit>, TextWriter, Unit, Unit, ushort?>("DataChannel Created: %A")).Invoke(dataChannel.id);
						RTCDataChannelBase channel = new DRTCDataChannel(FuncConvert.FromAction<object>(_ => { }), dataChannel);
						return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(channel);
					});
				});
			}

			FSharpAsync<RTCSessionDescription> IRTCPeerConnection.CreateOffer()
			{
				return Delay(() =>
				{
					// Same as CreateAnswer, producing an offer.
					Sip.SDP offer = ((Sip.RTPSession)connection).CreateOffer(IPAddress.Any);
					var sessingDescription = new RTCSessionDescription(RTCSdpType.Offer, offer.RawString());
					return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(sessingDescription);
				});
			}

			FSharpFunc<Unit, Unit> IRTCPeerConnection.OnConnectionStateChange
			{
				get => connectionStateChanged;
				set => connectionStateChanged = value;
			}
			FSharpFunc<RTCDataChannelBase, Unit> IRTCPeerConnection.OnDataChannel
			{
				get => dataChannelOpened;
				set => dataChannelOpened = value;
			}
			FSharpFunc<RTCPeerConnectionIceEvent, Unit> IRTCPeerConnection.OnIceCandidate
			{
				get => iceCandidateFound;
				set => iceCandidateFound = value;
			}
			FSharpAsync<Unit> IRTCPeerConnection.IceGathered => iceGathered;

			FSharpAsync<Unit> IRTCPeerConnection.SetLocalDescription(RTCSessionDescription arg1)
			{
				return Delay(() =>
				{
					var init = new Sip.RTCSessionDescriptionInit();
					init.sdp = arg1.SDP;
					// Only an offer maps to SIPSorcery's offer; every other type is sent as an
					// answer.
					init.type = arg1.Type.IsOffer ? Sip.RTCSdpType.offer : Sip.RTCSdpType.answer;
					// Completes when SIPSorcery's setLocalDescription task does, and fails if that
					// task fails.
					return FSharpAsync.AwaitTask(connection.setLocalDescription(init));
				});
			}

			FSharpAsync<Unit> IRTCPeerConnection.SetRemoteDescription(RTCSessionDescription arg1)
			{
				return Delay(() =>
				{
					var init = new Sip.RTCSessionDescriptionInit();
					init.sdp = arg1.SDP;
					init.type = arg1.Type.IsOffer ? Sip.RTCSdpType.offer : Sip.RTCSdpType.answer;
					// The call's return value is not inspected; the Async completes as soon as the
					// call returns.
					connection.setRemoteDescription(init);
					return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
				});
			}

			RTCSignalingState IRTCPeerConnection.SignalingState
			{
				get
				{
					// Five states map by name; any other value reads as Closed.
					switch (connection.signalingState)
					{
						case Sip.RTCSignalingState.stable:
							return RTCSignalingState.Stable;
						case Sip.RTCSignalingState.have_local_offer:
							return RTCSignalingState.HaveLocalOffer;
						case Sip.RTCSignalingState.have_remote_offer:
							return RTCSignalingState.HaveRemoteOffer;
						case Sip.RTCSignalingState.have_local_pranswer:
							return RTCSignalingState.HaveLocalPRAnswer;
						case Sip.RTCSignalingState.have_remote_pranswer:
							return RTCSignalingState.HaveRemotePRAnswer;
						default:
							return RTCSignalingState.Closed;
					}
				}
			}

			/// <summary>
			/// Completes at once if gathering is already complete when started; otherwise it
			/// subscribes a handler that calls success when the state turns complete.
			/// </summary>
			FSharpAsync<Unit> GatherIce()
			{
				return FromContinuations<Unit>((success, error) =>
				{
					if (connection.iceGatheringState == Sip.RTCIceGatheringState.complete)
					{
						success.Invoke(null);
						return;
					}
					connection.onicegatheringstatechange += state => HandleIceGatheringStateChange(success, state);
				});
			}

			/// <summary>
			/// Ignores every state except complete; it needs nothing but the continuation it is
			/// given, hence static.
			/// </summary>
			static void HandleIceGatheringStateChange(FSharpFunc<Unit, Unit> success, Sip.RTCIceGatheringState state)
			{
				if (state == Sip.RTCIceGatheringState.complete)
				{
					Console.WriteLine("Ice gathered");
					success.Invoke(null);
				}
			}

			/// <summary>
			/// The new state is dropped; the handler learns only that it changed.
			/// </summary>
			void HandleConnectionStateChange(Sip.RTCPeerConnectionState _)
			{
				connectionStateChanged.Invoke(null);
			}

			void HandleDataChannel(Sip.RTCDataChannel dataChannel)
			{
				dataChannelOpened.Invoke(new DRTCDataChannel(FuncConvert.FromAction<object>(_ => { }), dataChannel));
			}

			/// <summary>
			/// The candidate text, sdpMid and line index are copied into the shared candidate type,
			/// with the index widened to uint.
			/// </summary>
			void HandleIceCandidate(Sip.RTCIceCandidate iceCandidate)
			{
				iceCandidateFound.Invoke(new RTCPeerConnectionIceEvent(FSharpOption<RTCIceCandidate>.Some(new RTCIceCandidate(iceCandidate.candidate, FSharpOption<string>.Some(iceCandidate.sdpMid), FSharpOption<uint>.Some((uint)iceCandidate.sdpMLineIndex))), null));
			}

			/// <summary>
			/// Only logs the candidate and error text to standard output; nothing reaches the
			/// caller.
			/// </summary>
			static void HandleIceCandidateError(Sip.RTCIceCandidate candidate, string error)
			{
				var printer = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Sip.RTCIceCandidate, FSharpFunc<string, Unit>>>(Console.Out,
					new PrintfFormat<FSharpFunc<Sip.RTCIceCandidate, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<Sip.RTCIceCandidate, string>>("add_onicecandidateerror: %A %A"));
				printer.Invoke(candidate).Invoke(error);
			}

			/// <summary>
			/// Only logs; no negotiation starts here.
			/// </summary>
			static void HandleNegotiationNeeded()
			{
				PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Unit, Unit>>(Console.Out,
					new PrintfFormat<FSharpFunc<Unit, Unit>, TextWriter, Unit, Unit, Unit>("add_onnegotiationneeded: %A")).Invoke(null);
			}
		}

		public static partial class WebRTCNative
		{
			/// <summary>
			/// Delegate types mirroring the native callback typedefs; a bool parameter stands for
			/// an int 0 or 1, and IntPtr carries size_t and const char* values.
			/// </summary>
			public delegate void dc_on_ba_change(ulong p0, ulong p1);
			public delegate void dc_on_message(bool p0, IntPtr p1, IntPtr p2);
			public delegate void dc_on_state_change(int p0);
			public delegate void failure_sdp();
			public delegate void failure_set_sdp();
			public delegate void on_connection_state_change();
			public unsafe delegate void on_datachannel(void* p0);
			public delegate void on_ice_candidate(IntPtr sdpMid, int sdpMidIndex, IntPtr candidate);
			public delegate void success_sdp(IntPtr p0);
			public delegate void success_set_sdp();

			/// <summary>
			/// The native library (libwebrtcnative.so, webrtcnative.dll, libwebrtcnative.dylib). Its C
			/// exports, cdecl, strings UTF-8 and NUL-terminated, booleans passed as int (0 or 1):
			/// <code>
			/// typedef void (*on_ice_candidate)(const char* sdpMid, int sdpMLineIndex, const char* candidate);
			/// typedef void (*on_connection_state_change)(void);
			/// typedef void (*on_datachannel)(void* dc);
			/// typedef void (*dc_on_state_change)(int state);  /* 0 connecting, 1 open, 2 closing, 3 closed */
			/// typedef void (*dc_on_message)(int isBinary, const void* data, size_t size);  /* data valid during the call */
			/// typedef void (*dc_on_ba_change)(uint64_t bufferedAmount, uint64_t sent);
			/// typedef void (*success_sdp)(const char* sdp);
			/// typedef void (*failure_sdp)(void);
			/// typedef void (*success_set_sdp)(void);
			/// typedef void (*failure_set_sdp)(void);
			///
			/// void* createPeerConnection(void);
			/// void  deletePeerConnection(void* pc);
			/// void  registerPCCallbacks(void* pc, on_ice_candidate, on_connection_state_change, on_datachannel);
			/// void  createOffer(void* pc, success_sdp, failure_sdp);
			/// void  createAnswer(void* pc, success_sdp, failure_sdp);
			/// void  setLocalDescription(void* pc, int isOffer, const char* sdp, success_set_sdp, failure_set_sdp);
			/// void  setRemoteDescription(void* pc, int isOffer, const char* sdp, success_set_sdp, failure_set_sdp);
			/// void  addIceCandidate(void* pc, const char* candidate, const char* sdpMid, int sdpMLineIndex);
			/// void* createDataChannel(void* pc, const char* label, int ordered);
			/// void* registerDCCallbacks(void* dc, dc_on_state_change, dc_on_message, dc_on_ba_change);  /* returns the registration */
			/// void  unRegisterDCCallbacks(void* dc, void* registration);
			/// void  sendDC(void* dc, int isBinary, const void* data, size_t size);  /* copies data */
			/// void  closeDC(void* dc);
			/// int   getDCReadyState(void* dc);  /* the dc_on_state_change codes */
			/// const char* getDCLabel(void* dc);  /* owned by the library, valid while dc lives */
			/// void  deleteDC(void* pc, void* dc);
			/// </code>
			/// A channel the other side opens arrives through on_datachannel. dc_on_ba_change follows every
			/// change of the channel's unsent amount, sends included, so a low buffer is seen after each send.
			/// </summary>
			const string Lib = "webrtcnative";

			/// <summary>
			/// Returns the opaque connection handle that every other connection-level import takes
			/// as its first argument.
			/// </summary>
			[DllImport(Lib)] public static extern unsafe void* createPeerConnection();
			[DllImport(Lib)] public static extern unsafe void deletePeerConnection(void* pc);
			[DllImport(Lib)] public static extern unsafe void registerPCCallbacks(void* pc, on_ice_candidate onIceCandidate, on_connection_state_change onConnectionStateChange, on_datachannel onDatachannel);
			[DllImport(Lib)] public static extern unsafe void createOffer(void* pc, success_sdp success, failure_sdp failure);
			[DllImport(Lib)] public static extern unsafe void createAnswer(void* pc, success_sdp success, failure_sdp failure);
			[DllImport(Lib)] public static extern unsafe void setLocalDescription(void* pc, bool isOffer, string sdp, success_set_sdp success, failure_set_sdp failure);
			[DllImport(Lib)] public static extern unsafe void setRemoteDescription(void* pc, bool isOffer, string sdp, success_set_sdp success, failure_set_sdp failure);
			[DllImport(Lib)] public static extern unsafe void addIceCandidate(void* pc, string candidate, string sdpMid, int sdpMLineIndex);
			[DllImport(Lib)] public static extern unsafe void* createDataChannel(void* pc, string label, bool ordered);
			[DllImport(Lib)] public static extern unsafe void* registerDCCallbacks(void* dc, dc_on_state_change onStateChange, dc_on_message onMessage, dc_on_ba_change onBufferedAmountChange);
			[DllImport(Lib)] public static extern unsafe void unRegisterDCCallbacks(void* dc, void* registration);
			/// <summary>
			/// The byte array is passed as a pointer to its bytes, and size as a value of native
			/// size_t width.
			/// </summary>
			[DllImport(Lib)] public static extern unsafe void sendDC(void* dc, bool isBinary, byte[] data, IntPtr size);
			[DllImport(Lib)] public static extern unsafe void closeDC(void* dc);
			[DllImport(Lib)] public static extern unsafe int getDCReadyState(void* dc);
			/// <summary>
			/// Returns a pointer instead of a string so the marshaller does not try to free the
			/// library-owned text; the caller copies it.
			/// </summary>
			[DllImport(Lib)] public static extern unsafe IntPtr getDCLabel(void* dc);
			[DllImport(Lib)] public static extern unsafe void deleteDC(void* pc, void* dc);
		}
	}
}
