using System;
using Shared.RTC;
using WebRTC;
using Xunit;
using static FileQuickie.WebRTCImplementation;
using static WebRTCTests;

/// <summary>The native engine, through stubs/webrtcnative, with WebRTCTests' helpers.</summary>
public class NativeWebRTCTests
{
	[Fact]
	public void MainOpensOnBothSides()
	{
		NDRTCPeerConnection a = new NDRTCPeerConnection(), b = new NDRTCPeerConnection();
		var (local, remote) = Connect(a, b);
		Assert.Equal(RTCDataChannelState.Open, local.ReadyState);
		Assert.Equal(RTCDataChannelState.Open, remote.ReadyState);
		Assert.Equal("main", remote.Label);
		Assert.Equal(MainCreator.CreatedMain, a.main);
		Assert.Equal(MainCreator.ReceivedMain, b.main);
	}

	[Fact]
	public void TextAndBinaryArriveAsSent()
	{
		var (local, remote) = Connect(new NDRTCPeerConnection(), new NDRTCPeerConnection());
		AssertTextAndBinaryArrive(local, remote);
	}

	[Fact]
	public void CloseFiresOnCloseOnTheOtherSide()
	{
		var (local, remote) = Connect(new NDRTCPeerConnection(), new NDRTCPeerConnection());
		AssertCloseReachesTheOtherSide(local, remote);
	}

	[Fact]
	public void AnswerWithoutAnOfferFails()
	{
		IRTCPeerConnection pc = new NDRTCPeerConnection();
		Assert.Throws<Exception>(() => Run(pc.CreateAnswer()));
	}

	[Fact]
	public void DescriptionWithoutAnEndpointFails()
	{
		IRTCPeerConnection pc = new NDRTCPeerConnection();
		Assert.Throws<Exception>(() => Run(pc.SetRemoteDescription(new RTCSessionDescription(RTCSdpType.Offer, "not sdp"))));
		Assert.Throws<Exception>(() => Run(pc.SetLocalDescription(new RTCSessionDescription(RTCSdpType.Offer, "not sdp"))));
	}
}
