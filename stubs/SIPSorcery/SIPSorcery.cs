// A stand-in for SIPSorcery, which the NuGet feed here does not serve: only the members
// FileQuickie's WebRTC.Dotnet.fs.cs calls. Each peer connection listens on 127.0.0.1, its offer or
// answer names that port, and the offerer connects to the answerer's port once it has the answer.
// Data channels share that one TCP link: messages arrive in order and whole. No ICE checks, DTLS,
// SCTP or media; loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.Net
{
	public enum RTCSdpType { offer, answer }
	public enum RTCSignalingState { stable, have_local_offer, have_remote_offer, have_local_pranswer, have_remote_pranswer }
	public enum RTCIceGatheringState { @new, complete }
	public enum RTCPeerConnectionState { connected }
	public enum RTCDataChannelState { connecting, open, closing, closed }
	public enum DataChannelPayloadProtocols { WebRTC_String, WebRTC_Binary }

	public class RTCSessionDescriptionInit { public RTCSdpType type { get; set; } public string sdp { get; set; } }
	public class RTCDataChannelInit { public bool? ordered { get; set; } }
	public class RTCIceCandidateInit
	{
		public string candidate { get; set; }
		public string sdpMid { get; set; }
		public ushort sdpMLineIndex { get; set; }
		public string usernameFragment { get; set; }
	}
	public class RTCIceCandidate
	{
		public string candidate { get; init; }
		public string sdpMid { get; init; }
		public ushort sdpMLineIndex { get; init; }
	}

	public class SDP
	{
		readonly string raw;
		public SDP(string raw) => this.raw = raw;
		public string RawString() => raw;
	}

	/// <summary>The local end of the link: a listener whose port the offer and the answer name.</summary>
	public class RTPSession
	{
		protected readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		protected readonly int Port;

		protected RTPSession()
		{
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		// connectionAddress is ignored: the stand-in names 127.0.0.1 only.
		public SDP CreateOffer(IPAddress connectionAddress) => new SDP(Describe());
		public SDP CreateAnswer(IPAddress connectionAddress) => new SDP(Describe());

		string Describe() => $"v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=application {Port} TCP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n";
	}

	enum Frame : byte { Open, Ack, Text, Binary, Close }

	public class RTCPeerConnection : RTPSession
	{
		readonly object gate = new object();
		readonly List<RTCDataChannel> unannounced = new List<RTCDataChannel>();
		readonly Dictionary<ushort, RTCDataChannel> channels = new Dictionary<ushort, RTCDataChannel>();
		BinaryWriter writer;
		bool offerer;
		ushort created;

		public RTCSignalingState signalingState { get; private set; }
		public RTCIceGatheringState iceGatheringState { get; private set; }
		public event Action<RTCPeerConnectionState> onconnectionstatechange;
		public event Action<RTCDataChannel> ondatachannel;
		public event Action<RTCIceCandidate> onicecandidate;
		public event Action<RTCIceGatheringState> onicegatheringstatechange;
		// Never raised: the one host candidate cannot fail, and channels need no renegotiation.
		public event Action<RTCIceCandidate, string> onicecandidateerror { add { } remove { } }
		public event Action onnegotiationneeded { add { } remove { } }

		public RTCPeerConnection() =>
			listener.AcceptTcpClientAsync().ContinueWith(t => Link(t.Result, false), TaskContinuationOptions.OnlyOnRanToCompletion);

		/// <summary>The first local description gathers the one host candidate, and gathering is complete.</summary>
		public Task setLocalDescription(RTCSessionDescriptionInit init)
		{
			signalingState = init.type == RTCSdpType.offer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable;
			if (iceGatheringState != RTCIceGatheringState.complete)
			{
				onicecandidate?.Invoke(new RTCIceCandidate { candidate = $"candidate:1 1 tcp 2130706431 127.0.0.1 {Port} typ host", sdpMid = "0", sdpMLineIndex = 0 });
				iceGatheringState = RTCIceGatheringState.complete;
				onicegatheringstatechange?.Invoke(iceGatheringState);
			}
			return Task.CompletedTask;
		}

		/// <summary>A description that names no 127.0.0.1 port is rejected: false, and nothing changes.</summary>
		public bool setRemoteDescription(RTCSessionDescriptionInit init)
		{
			var m = Regex.Match(init.sdp ?? "", @"m=application (\d+) ");
			if (!m.Success || !init.sdp.Contains("c=IN IP4 127.0.0.1")) return false;
			signalingState = init.type == RTCSdpType.offer ? RTCSignalingState.have_remote_offer : RTCSignalingState.stable;
			if (init.type == RTCSdpType.answer)
			{
				var client = new TcpClient();
				client.ConnectAsync(IPAddress.Loopback, int.Parse(m.Groups[1].Value)).ContinueWith(_ => Link(client, true), TaskContinuationOptions.OnlyOnRanToCompletion);
			}
			return true;
		}

		// The link's endpoint comes from the descriptions; the host candidate only repeats it.
		public void addIceCandidate(RTCIceCandidateInit init) { }

		/// <summary>The channel opens once the link is up and the other side has acknowledged it.</summary>
		public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init)
		{
			var dc = new RTCDataChannel(this, label);
			lock (gate) { if (writer == null) unannounced.Add(dc); else Announce(dc); }
			return Task.FromResult(dc);
		}

		void Link(TcpClient client, bool offerer)
		{
			listener.Stop();
			var stream = client.GetStream();
			lock (gate)
			{
				this.offerer = offerer;
				writer = new BinaryWriter(stream);
				unannounced.ForEach(Announce);
				unannounced.Clear();
			}
			onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
			new Thread(() => Read(new BinaryReader(stream))) { IsBackground = true }.Start();
		}

		// Ids are even on the offerer's side and odd on the answerer's, so both may open channels.
		void Announce(RTCDataChannel dc)
		{
			dc.id = (ushort)(created++ * 2 + (offerer ? 0 : 1));
			channels[dc.id.Value] = dc;
			Write(Frame.Open, dc.id.Value, Encoding.UTF8.GetBytes(dc.label));
		}

		internal void Write(Frame kind, ushort id, byte[] data)
		{
			lock (gate) { writer.Write((byte)kind); writer.Write(id); writer.Write(data.Length); writer.Write(data); writer.Flush(); }
		}

		void Read(BinaryReader reader)
		{
			try
			{
				while (true)
				{
					var kind = (Frame)reader.ReadByte();
					var id = reader.ReadUInt16();
					var data = reader.ReadBytes(reader.ReadInt32());
					RTCDataChannel dc;
					lock (gate) channels.TryGetValue(id, out dc);
					switch (kind)
					{
						case Frame.Open:
							dc = new RTCDataChannel(this, Encoding.UTF8.GetString(data)) { id = id, readyState = RTCDataChannelState.open };
							lock (gate) channels[id] = dc;
							Write(Frame.Ack, id, Array.Empty<byte>());
							ondatachannel?.Invoke(dc);
							break;
						case Frame.Ack: dc?.Opened(); break;
						case Frame.Close: dc?.Closed(); break;
						default: dc?.Received(kind == Frame.Text ? DataChannelPayloadProtocols.WebRTC_String : DataChannelPayloadProtocols.WebRTC_Binary, data); break;
					}
				}
			}
			catch (IOException) { }
		}
	}

	public class RTCDataChannel
	{
		readonly RTCPeerConnection pc;

		internal RTCDataChannel(RTCPeerConnection pc, string label) { this.pc = pc; this.label = label; }

		public string label { get; }
		/// <summary>Null until the link is up.</summary>
		public ushort? id { get; internal set; }
		public RTCDataChannelState readyState { get; internal set; }
		public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]> onmessage;
		public event Action onopen;
		public event Action<string> onerror;
		public event Action onclose;

		public void send(string text) => Send(Frame.Text, Encoding.UTF8.GetBytes(text));
		public void send(byte[] data) => Send(Frame.Binary, data);

		/// <summary>Closes both ends: onclose fires here and on the other side.</summary>
		public void close()
		{
			if (readyState == RTCDataChannelState.open) pc.Write(Frame.Close, id.Value, Array.Empty<byte>());
			Closed();
		}

		void Send(Frame kind, byte[] data)
		{
			if (readyState != RTCDataChannelState.open) throw new InvalidOperationException("The data channel is not open.");
			try { pc.Write(kind, id.Value, data); }
			catch (IOException e) { onerror?.Invoke(e.Message); }
		}

		internal void Opened() { readyState = RTCDataChannelState.open; onopen?.Invoke(); }
		internal void Closed()
		{
			if (readyState == RTCDataChannelState.closed) return;
			readyState = RTCDataChannelState.closed;
			onclose?.Invoke();
		}
		internal void Received(DataChannelPayloadProtocols protocol, byte[] data) => onmessage?.Invoke(this, protocol, data);
	}
}
