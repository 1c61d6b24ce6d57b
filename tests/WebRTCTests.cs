/*
 * Tests for the data-channel peer-connection implementation: two in-process peers connect through
 * offer, answer and exchanged ICE candidates, then text, binary data, tagged peer messages and
 * close are checked across the channel. Every async call runs with a five-second timeout, and
 * waits on task sources use the same limit. Other tests cover a remote description that isn't SDP,
 * the type check on send, and the cache helper that runs a computation once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using FileQuickie;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared.RTC;
using Thoth.Json.Net;
using WebRTC;
using Xunit;
using static FileQuickie.WebRTCImplementation;

public class WebRTCTests
{
	internal const int Timeout = 5000;

	internal static T Run<T>(FSharpAsync<T> computation) =>
		FSharpAsync.RunSynchronously(computation, FSharpOption<int>.Some(Timeout), null);

	/// <summary>
	/// Hands each local candidate of one peer straight to the other, in place of a signalling
	/// server.
	/// </summary>
	static void Pass(IRTCPeerConnection from, IRTCPeerConnection to) =>
		from.OnIceCandidate = FuncConvert.FromAction<RTCPeerConnectionIceEvent>(e =>
			Run(to.AddIceCandidate(e.candidate.Value.candidate, e.candidate.Value.sdpMid.Value, (int)e.candidate.Value.sdpMLineIndex.Value, null)));

	/// <summary>Offer, answer and candidates between two peers; "main" is open on both sides.</summary>
	static (RTCDataChannelBase local, RTCDataChannelBase remote) Connect()
	{
		// Candidate forwarding and the data-channel handler are set before the offer, so no early
		// event is missed.
		IRTCPeerConnection a = new DRTCPeerConnection(), b = new DRTCPeerConnection();
		Pass(a, b);
		Pass(b, a);
		var received = new TaskCompletionSource<RTCDataChannelBase>();
		b.OnDataChannel = FuncConvert.FromAction<RTCDataChannelBase>(dc => received.SetResult(dc));
		// The channel is created before the offer, so that the offer describes it.
		var local = Run(a.CreateDataChannel("main", true));
		var opened = new TaskCompletionSource();
		local.OnOpen = FuncConvert.FromAction<Unit>(_ => opened.SetResult());
		var offer = Run(a.CreateOffer());
		Run(a.SetLocalDescription(offer));
		Run(b.SetRemoteDescription(offer));
		var answer = Run(b.CreateAnswer());
		Run(b.SetLocalDescription(answer));
		Run(a.SetRemoteDescription(answer));
		// Returns only after the local end is open and the remote end has received its channel.
		Assert.True(opened.Task.Wait(Timeout));
		Assert.True(received.Task.Wait(Timeout));
		return (local, received.Task.Result);
	}

	[Fact]
	public void TextAndBinaryArriveAsSent()
	{
		var (local, remote) = Connect();
		var inbox = new BlockingCollection<object>();
		remote.OnMessage = FuncConvert.FromAction<object>(inbox.Add);
		// Text arrives as a string and bytes as a byte array, in the order they were sent.
		Run(local.SendMsg("héllo"));
		Run(local.SendPeerBinary(new byte[] { 0, 1, 255 }));
		Assert.True(inbox.TryTake(out var text, Timeout));
		Assert.Equal("héllo", text);
		Assert.True(inbox.TryTake(out var bytes, Timeout));
		Assert.Equal(new byte[] { 0, 1, 255 }, bytes);
	}

	[Fact]
	public void PeerMsgGoesAsBangAndThothJson()
	{
		var (local, remote) = Connect();
		var inbox = new BlockingCollection<object>();
		remote.OnMessage = FuncConvert.FromAction<object>(inbox.Add);
		var id = Guid.NewGuid();
		// A peer message goes as text: "!" followed by the Thoth JSON of the union case. The
		// prefix is stripped before decoding with the same extra coders.
		local.SendPeerMsg(new byte[0], PeerMsg.NewResponseError(id, "no such file"));
		Assert.True(inbox.TryTake(out var msg, Timeout));
		Assert.Equal($"![\"ResponseError\",\"{id}\",\"no such file\"]", msg);
		var decoded = Decode.Auto.unsafeFromString<PeerMsg>(((string)msg).Substring(1), null, FSharpOption<ExtraCoders>.Some(Config.extra));
		var error = Assert.IsType<PeerMsg.ResponseError>(decoded);
		Assert.Equal(id, error.Item1);
		Assert.Equal("no such file", error.Item2);
	}

	[Fact]
	public void CloseFiresOnCloseOnTheOtherSide()
	{
		var (local, remote) = Connect();
		var closed = new TaskCompletionSource();
		remote.OnClose = FuncConvert.FromAction<Unit>(_ => closed.SetResult());
		// Closing one end fires OnClose on the other and leaves that end's state Closed.
		local.Close();
		Assert.True(closed.Task.Wait(Timeout));
		Assert.Equal(RTCDataChannelState.Closed, remote.ReadyState);
	}

	[Fact]
	public void RejectedRemoteDescriptionDoesNotFail()
	{
		IRTCPeerConnection pc = new DRTCPeerConnection();
		// A description that isn't SDP is swallowed: the call returns, and signalling stays
		// Stable.
		Run(pc.SetRemoteDescription(new RTCSessionDescription(RTCSdpType.Offer, "not sdp")));
		Assert.Equal(RTCSignalingState.Stable, pc.SignalingState);
	}

	[Fact]
	public void SendTakesOnlyTextOrBytes()
	{
		IRTCPeerConnection pc = new DRTCPeerConnection();
		var dc = Run(pc.CreateDataChannel("main", true));
		// Anything other than a string or bytes fails the pattern match.
		Assert.Throws<MatchFailureException>(() => dc.Send(42));
	}

	[Fact]
	public void CacheRunsOnceAndSharesTheFailure()
	{
		var runs = 0;
		// cache runs the computation only once, so the second Run gets the same failure and runs
		// stays 1.
		var failing = cache(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<int>>(_ =>
		{
			runs++;
			throw new InvalidOperationException("once");
		})));
		// Every caller gets the failure as F# AwaitTask gives it: wrapped in an AggregateException.
		Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => Run(failing)).InnerException);
		Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => Run(failing)).InnerException);
		Assert.Equal(1, runs);
	}
}
