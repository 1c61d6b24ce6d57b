/*
 * Checks that NDRTCPeerConnection rejects an answer created before any offer, and descriptions
 * whose text is not SDP, using WebRTCTests' Run.
 */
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
	public void AnswerWithoutAnOfferFails()
	{
		IRTCPeerConnection pc = new NDRTCPeerConnection();
		// xunit's Assert.Throws requires exactly Exception, not a subclass.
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
