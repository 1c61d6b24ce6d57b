using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Thoth.Json.Net;
using RTCSessionDescription = Shared.RTC.RTCSessionDescription;

namespace WebRTC
{
	[Serializable, CompilationMapping(SourceConstructFlags.SumType)]
	public sealed class RTCDataChannelState : Union
	{
		public static class Tags { public const int Connecting = 0, Open = 1, Closing = 2, Closed = 3; }
		private RTCDataChannelState(int tag) : base(tag) { }
		[CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static RTCDataChannelState Connecting { get; } = new(Tags.Connecting);
		[CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static RTCDataChannelState Open { get; } = new(Tags.Open);
		[CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static RTCDataChannelState Closing { get; } = new(Tags.Closing);
		[CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static RTCDataChannelState Closed { get; } = new(Tags.Closed);
	}

	[Serializable, CompilationMapping(SourceConstructFlags.SumType)]
	public sealed class RTCSignalingState : Union
	{
		public static class Tags { public const int Stable = 0, HaveLocalOffer = 1, HaveRemoteOffer = 2, HaveLocalPRAnswer = 3, HaveRemotePRAnswer = 4, Closed = 5; }
		private RTCSignalingState(int tag) : base(tag) { }
		[CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static RTCSignalingState Stable { get; } = new(Tags.Stable);
		[CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static RTCSignalingState HaveLocalOffer { get; } = new(Tags.HaveLocalOffer);
		[CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static RTCSignalingState HaveRemoteOffer { get; } = new(Tags.HaveRemoteOffer);
		[CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static RTCSignalingState HaveLocalPRAnswer { get; } = new(Tags.HaveLocalPRAnswer);
		[CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static RTCSignalingState HaveRemotePRAnswer { get; } = new(Tags.HaveRemotePRAnswer);
		[CompilationMapping(SourceConstructFlags.UnionCase, 5)] public static RTCSignalingState Closed { get; } = new(Tags.Closed);
	}

	/// <summary>The browser's ICE candidate; it goes to the other peer as JSON through the bridge.</summary>
	[Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
	public sealed class RTCIceCandidate
	{
		public RTCIceCandidate(string candidate, FSharpOption<string> sdpMid, FSharpOption<uint> sdpMLineIndex)
		{
			this.candidate = candidate; this.sdpMid = sdpMid; this.sdpMLineIndex = sdpMLineIndex;
		}
		[CompilationMapping(SourceConstructFlags.Field, 0)] public string candidate { get; }
		[CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpOption<string> sdpMid { get; }
		[CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpOption<uint> sdpMLineIndex { get; }
	}

	[Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
	public sealed class RTCPeerConnectionIceEvent
	{
		public RTCPeerConnectionIceEvent(FSharpOption<RTCIceCandidate> candidate, FSharpOption<string> url) { this.candidate = candidate; this.url = url; }
		[CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<RTCIceCandidate> candidate { get; }
		[CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpOption<string> url { get; }
	}

	/// <summary>
	/// The peer API calls between two devices, paired by callback id: a Request names the IPeerAPI
	/// field and carries its argument as JSON; the answer is a Response with the result as JSON, or a
	/// ResponseError with the message.
	/// </summary>
	[Serializable, CompilationMapping(SourceConstructFlags.SumType)]
	public class PeerMsg : Union
	{
		public static class Tags { public const int Request = 0, Response = 1, ResponseError = 2; }
		private PeerMsg(int tag) : base(tag) { }
		public bool IsRequest => Tag == Tags.Request;
		public bool IsResponse => Tag == Tags.Response;
		public bool IsResponseError => Tag == Tags.ResponseError;

		[CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static PeerMsg NewRequest(Guid callbackId, string method, string args) => new Request(callbackId, method, args);
		[CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static PeerMsg NewResponse(Guid callbackId, string result) => new Response(callbackId, result);
		[CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static PeerMsg NewResponseError(Guid callbackId, string error) => new ResponseError(callbackId, error);

		public sealed class Request : PeerMsg
		{
			internal Request(Guid callbackId, string method, string args) : base(Tags.Request) { Item1 = callbackId; Item2 = method; Item3 = args; }
			[CompilationMapping(SourceConstructFlags.Field, 0, 0)] public Guid Item1 { get; }
			[CompilationMapping(SourceConstructFlags.Field, 0, 1)] public string Item2 { get; }
			[CompilationMapping(SourceConstructFlags.Field, 0, 2)] public string Item3 { get; }
		}
		public sealed class Response : PeerMsg
		{
			internal Response(Guid callbackId, string result) : base(Tags.Response) { Item1 = callbackId; Item2 = result; }
			[CompilationMapping(SourceConstructFlags.Field, 1, 0)] public Guid Item1 { get; }
			[CompilationMapping(SourceConstructFlags.Field, 1, 1)] public string Item2 { get; }
		}
		public sealed class ResponseError : PeerMsg
		{
			internal ResponseError(Guid callbackId, string error) : base(Tags.ResponseError) { Item1 = callbackId; Item2 = error; }
			[CompilationMapping(SourceConstructFlags.Field, 2, 0)] public Guid Item1 { get; }
			[CompilationMapping(SourceConstructFlags.Field, 2, 1)] public string Item2 { get; }
		}
	}

	/// <summary>
	/// A data channel of either engine. Text that is URI-safe base64 carries binary data; any other
	/// text is a control message, '!' followed by JSON.
	/// </summary>
	[Serializable]
	public abstract class RTCDataChannelBase
	{
		static readonly FSharpFunc<Unit, Unit> nothing = FuncConvert.FromAction<Unit>(_ => { });

		readonly System.Collections.Generic.List<object> held = new();
		FSharpFunc<object, Unit> onMessage;
		bool handled;

		protected RTCDataChannelBase(FSharpFunc<object, Unit> onMessage) { this.onMessage = onMessage; }

		/// <summary>Takes a string (a text message) or a byte[] (a binary message).</summary>
		public abstract void Send(object o);
		public abstract void Close();
		public abstract void Destroy();
		public abstract RTCDataChannelState ReadyState { get; }
		public abstract string Label { get; }

		public FSharpFunc<Unit, Unit> OnOpen { get; set; } = nothing;
		public FSharpFunc<Unit, Unit> OnClose { get; set; } = nothing;
		/// <summary>
		/// Messages that arrive before a handler is set are held and handed to the first one, so a peer may send
		/// as soon as the channel is open.
		/// </summary>
		public FSharpFunc<object, Unit> OnMessage
		{
			get => FuncConvert.FromAction<object>(Deliver);
			set
			{
				lock (held)
				{
					onMessage = value;
					handled = true;
					foreach (var m in held) value.Invoke(m);
					held.Clear();
				}
			}
		}

		void Deliver(object message)
		{
			FSharpFunc<object, Unit> handler;
			lock (held)
			{
				if (!handled) { held.Add(message); return; }
				handler = onMessage;
			}
			handler.Invoke(message);
		}
		public FSharpFunc<Unit, Unit> OnBufferedAmountLow { get; set; } = nothing;
		public FSharpFunc<Exception, Unit> OnError { get; set; } = FuncConvert.FromAction<Exception>(_ => { });

		public FSharpAsync<Unit> SendPeerBinary(byte[] bytes) => SendThenAwaitLow(bytes);

		public FSharpAsync<Unit> SendMsg(string msg) => SendThenAwaitLow(msg);

		/// <summary>
		/// Sends the message at once as '!' and its Thoth JSON. privateKey is not used at this layer:
		/// nothing here signs or encrypts.
		/// </summary>
		public void SendPeerMsg(byte[] privateKey, PeerMsg msg) =>
			Send("!" + Encode.Auto.toString(0, msg, null, FSharpOption<ExtraCoders>.Some(FileQuickie.Config.extra), null));

		/// <summary>
		/// Completes when the channel next reports its buffer low, so senders keep at most about a
		/// chunk queued; one send resumes its caller once however often the event fires.
		/// </summary>
		FSharpAsync<Unit> SendThenAwaitLow(object message) =>
			FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(continuations =>
			{
				OnBufferedAmountLow = FuncConvert.FromAction<Unit>(_ =>
				{
					OnBufferedAmountLow = nothing;
					continuations.Item1.Invoke(null);
				});
				Send(message);
			}));
	}

	public interface IRTCPeerConnection
	{
		FSharpAsync<Unit> AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex, FSharpOption<string> usernameFragment);
		FSharpAsync<RTCSessionDescription> CreateAnswer();
		FSharpAsync<RTCDataChannelBase> CreateDataChannel(string label, bool ordered);
		FSharpAsync<RTCSessionDescription> CreateOffer();
		FSharpFunc<Unit, Unit> OnConnectionStateChange { get; set; }
		FSharpFunc<RTCDataChannelBase, Unit> OnDataChannel { get; set; }
		FSharpFunc<RTCPeerConnectionIceEvent, Unit> OnIceCandidate { get; set; }
		FSharpAsync<Unit> SetLocalDescription(RTCSessionDescription description);
		FSharpAsync<Unit> SetRemoteDescription(RTCSessionDescription description);
		/// <summary>Completes once ICE gathering is done; every caller shares the one wait.</summary>
		FSharpAsync<Unit> IceGathered { get; }
		RTCSignalingState SignalingState { get; }
	}
}
