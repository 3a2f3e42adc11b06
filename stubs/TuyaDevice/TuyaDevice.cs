/*
 * Stand-in for one Tuya Wi-Fi cover, for development machines that have none. It is not a real
 * device nor its maker's code: it is written from the client in src/Devices, device side. It listens
 * on 127.0.0.1, speaks the one protocol version it is given (3.3 with CRC and AES-ECB, 3.4 with
 * AES-ECB and HMAC-SHA256, 3.5 with AES-GCM; 3.4 and 3.5 after the session handshake) and ignores
 * frames it cannot read. It holds a cover's data points: "1" the control word last written, "2" the
 * position last asked for and "3" the position it reports, stepping 10 every 300 ms towards a
 * target and pushing a status report on each step. With broadcasting on it sends a discovery
 * packet to UDP 127.0.0.1:6667 every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
	public class TuyaDevice : IDisposable
	{
		public const int									cPort					= 6668;
		public const int									cBroadcastPort			= 6667;
		public const string									cProductKey				= "standincover";

		public Action<string>								onConsole;

		private readonly string								id;
		private readonly byte[]								localKey;
		private readonly string								version;
		private readonly bool								broadcast;
		private readonly object								sync					= new object();
		private readonly List<Session>						sessions				= new List<Session>();
		private TcpListener									listener;
		private Timer										motionTimer;
		private Timer										beaconTimer;
		private string										control					= "closed";
		private int											asked					= 0;
		private int											reported				= 0;
		private int?										target					= null;

		// One client connection: its receive buffer and its own session.
		private class Session
		{
			public Socket									socket;
			public List<byte>								rx						= new List<byte>();
			public byte[]									clientNonce;
			public byte[]									deviceNonce;
			public byte[]									sessionKey;
			public bool										answered;				// A query, write or heartbeat was read
		}

		public TuyaDevice(string id, string localKey, string version, int port = cPort, bool broadcast = false)
		{
			this.id = id;
			this.localKey = Encoding.UTF8.GetBytes(localKey);
			this.version = version;
			this.port = port;
			this.broadcast = broadcast;
		}

		// The TCP port; a port of 0 asks for a free one, known here after Start.
		public int port { get; private set; }

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Task.Run(accept);
			if (broadcast) beaconTimer = new Timer(s => sendBeacon(), null, 0, 2000);
		}

		public void Dispose()
		{
			beaconTimer?.Dispose();
			listener?.Stop();
			lock (sync)
			{
				motionTimer?.Dispose();
				foreach (var s in sessions) s.socket.Dispose();
				sessions.Clear();
			}
		}

		private async Task accept()
		{
			try
			{
				while (true)
				{
					var session = new Session { socket = await listener.AcceptSocketAsync() };
					lock (sync) sessions.Add(session);
					_ = Task.Run(() => serve(session));
				}
			}
			catch (Exception) { }	// The listener was stopped
		}

		private async Task serve(Session s)
		{
			var buffer = new byte[4096];
			try
			{
				int n;
				while ((n = await s.socket.ReceiveAsync(buffer, SocketFlags.None)) > 0)
				{
					s.rx.AddRange(buffer.Take(n));
					foreach (var (command, seq, payload) in readFrames(s)) handle(s, command, seq, payload);
				}
			}
			catch (Exception) { }	// Closed by the client or by Dispose
			lock (sync) sessions.Remove(s);
			s.socket.Dispose();
		}

		private void handle(Session s, int command, uint seq, byte[] payload)
		{
			onConsole?.Invoke("command " + command + " " + (payload.Length > 0 && payload[0] == '{' ? Encoding.UTF8.GetString(payload) : payload.Length + " bytes"));
			switch (command)
			{
				case 3:
					if (version == "3.3" || payload.Length < 16) return;
					s.clientNonce = payload.Take(16).ToArray();
					s.deviceNonce = RandomNumberGenerator.GetBytes(16);
					s.sessionKey = null;
					using (var hmac = new HMACSHA256(localKey)) send(s, 4, seq, s.deviceNonce.Concat(hmac.ComputeHash(s.clientNonce)).ToArray());
					return;
				case 5:
					if (s.clientNonce == null) return;
					using (var hmac = new HMACSHA256(localKey))
						if (!hmac.ComputeHash(s.deviceNonce).SequenceEqual(payload)) return;
					var mix = new byte[16];
					for (var b = 0; b < 16; b++) mix[b] = (byte)(s.clientNonce[b] ^ s.deviceNonce[b]);
					s.sessionKey = version == "3.5" ? gcm(localKey, s.clientNonce.Take(12).ToArray(), mix, null).Take(16).ToArray() : ecb(localKey, mix, PaddingMode.None);
					onConsole?.Invoke("session key agreed");
					return;
				case 9:
					s.answered = true;
					send(s, 9, seq, new byte[0]);
					return;
				case 10:
				case 16:
					s.answered = true;
					JObject dps;
					lock (sync) dps = new JObject { { "1", control }, { "2", asked }, { "3", reported } };
					send(s, command, seq, Encoding.UTF8.GetBytes(new JObject { { "devId", id }, { "dps", dps } }.ToString(Formatting.None)));
					return;
				case 7:
				case 13:
					s.answered = true;
					send(s, command, seq, new byte[0]);
					var root = JObject.Parse(Encoding.UTF8.GetString(payload));
					if ((root["data"]?["dps"] ?? root["dps"]) is JObject written) write(written);
					return;
			}
		}

		// Acts on written data points: the open word heads for 100, the close word for 0, the stop
		// word stops, and a number on "2" heads there.
		private void write(JObject dps)
		{
			lock (sync)
			{
				if (dps["1"]?.Type == JTokenType.String)
				{
					control = (string)dps["1"];
					target = control == "opened" ? 100 : control == "closed" ? 0 : control == "fine" ? null : target;
				}
				if (dps["2"]?.Type == JTokenType.Integer) target = asked = (int)dps["2"];
				if (target != null && motionTimer == null) motionTimer = new Timer(s => step(), null, 300, 300);
			}
		}

		private void step()
		{
			int at;
			lock (sync)
			{
				if (target == null || target == reported)
				{
					target = null;
					motionTimer?.Dispose(); motionTimer = null;
					return;
				}
				reported += Math.Sign(target.Value - reported) * Math.Min(10, Math.Abs(target.Value - reported));
				at = reported;
			}
			push(new JObject { { "3", at } });
		}

		// A status report (command 8) to every client that has been answered.
		private void push(JObject dps)
		{
			var json = version == "3.3"
				? new JObject { { "devId", id }, { "dps", dps }, { "t", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }
				: new JObject { { "protocol", 4 }, { "t", DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, { "data", new JObject { { "dps", dps } } } };
			List<Session> targets;
			lock (sync) targets = sessions.Where(s => s.answered).ToList();
			foreach (var s in targets) send(s, 8, 0, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
		}

		private void sendBeacon()
		{
			var json = new JObject { { "gwId", id }, { "ip", "127.0.0.1" }, { "productKey", cProductKey }, { "version", version } };
			var payload = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
			var frame = new List<byte>();
			frame.AddRange(be(0x000055AA)); frame.AddRange(be(0)); frame.AddRange(be(0x13)); frame.AddRange(be((uint)(4 + payload.Length + 8)));
			frame.AddRange(be(0)); frame.AddRange(payload);
			frame.AddRange(be(crc32(frame.ToArray()))); frame.AddRange(be(0x0000AA55));
			using (var udp = new UdpClient()) udp.Send(frame.ToArray(), frame.Count, new IPEndPoint(IPAddress.Loopback, cBroadcastPort));
		}

		// ---- framing, device side ----

		private byte[] keyFor(Session s, int command)
		{
			return command == 3 || command == 4 || command == 5 || s.sessionKey == null ? localKey : s.sessionKey;
		}

		// Yields one frame at a time, so a session key agreed by one frame opens the next.
		private IEnumerable<(int, uint, byte[])> readFrames(Session s)
		{
			var marker = version == "3.5" ? 0x00006699u : 0x000055AAu;
			while (true)
			{
				var b = s.rx.ToArray();
				var at = Enumerable.Range(0, Math.Max(b.Length - 3, 0)).FirstOrDefault(i => read32(b, i) == marker, -1);
				if (at < 0) { s.rx.RemoveRange(0, Math.Max(b.Length - 3, 0)); break; }
				s.rx.RemoveRange(0, at);
				b = s.rx.ToArray();
				var headerSize = version == "3.5" ? 18 : 16;
				if (b.Length < headerSize) break;
				var length = (int)read32(b, headerSize - 4);
				var total = headerSize + length + (version == "3.5" ? 4 : 0);
				if (length < 8 || length > 65536) { s.rx.RemoveRange(0, 4); continue; }
				if (b.Length < total) break;
				s.rx.RemoveRange(0, total);
				var frame = b.Take(total).ToArray();
				var command = (int)read32(frame, version == "3.5" ? 10 : 8);
				var plain = open(s, frame, length, command);
				if (plain == null) continue;	// Another version or another key
				var skip = plain.Length >= 15 && Encoding.ASCII.GetString(plain, 0, 3) == version ? 15 : 0;
				yield return (command, read32(frame, version == "3.5" ? 6 : 4), plain.Skip(skip).ToArray());
			}
		}

		// The plain payload of one frame, or null when it does not check.
		private byte[] open(Session s, byte[] frame, int length, int command)
		{
			var key = keyFor(s, command);
			try
			{
				if (version == "3.5")
					return gcm(key, frame.Skip(18).Take(12).ToArray(), frame.Skip(30).Take(length - 12).ToArray(), frame.Skip(4).Take(14).ToArray(), false);
				if (version == "3.4")
				{
					var macAt = 16 + length - 36;
					using (var hmac = new HMACSHA256(key))
						if (macAt < 16 || !hmac.ComputeHash(frame, 0, macAt).SequenceEqual(frame.Skip(macAt).Take(32))) return null;
					return macAt == 16 ? new byte[0] : ecb(key, frame.Skip(16).Take(macAt - 16).ToArray(), PaddingMode.PKCS7, false);
				}
				var crcAt = 16 + length - 8;
				if (crc32(frame.Take(crcAt).ToArray()) != read32(frame, crcAt)) return null;
				var body = frame.Skip(16).Take(crcAt - 16).ToArray();
				if (body.Length >= 15 && Encoding.ASCII.GetString(body, 0, 3) == "3.3") body = body.Skip(15).ToArray();
				return body.Length == 0 ? body : ecb(key, body, PaddingMode.PKCS7, false);
			}
			catch (CryptographicException) { return null; }
		}

		// Seals one reply, return code 0 first; status reports (8) carry the version prefix.
		private void send(Session s, int command, uint seq, byte[] payload)
		{
			var key = keyFor(s, command);
			var prefix = command == 8 ? Encoding.ASCII.GetBytes(version).Concat(new byte[12]).ToArray() : new byte[0];
			var frame = new List<byte>();
			if (version == "3.5")
			{
				var plain = be(0).Concat(prefix).Concat(payload).ToArray();
				var nonce = RandomNumberGenerator.GetBytes(12);
				var aad = new byte[] { 0, 0 }.Concat(be(seq)).Concat(be((uint)command)).Concat(be((uint)(12 + plain.Length + 16))).ToArray();
				frame.AddRange(be(0x00006699)); frame.AddRange(aad); frame.AddRange(nonce);
				frame.AddRange(gcm(key, nonce, plain, aad)); frame.AddRange(be(0x00009966));
			}
			else if (version == "3.4")
			{
				var body = prefix.Concat(payload).ToArray();
				var cipher = body.Length == 0 ? body : ecb(key, body, PaddingMode.PKCS7);
				frame.AddRange(be(0x000055AA)); frame.AddRange(be(seq)); frame.AddRange(be((uint)command)); frame.AddRange(be((uint)(4 + cipher.Length + 36)));
				frame.AddRange(be(0)); frame.AddRange(cipher);
				using (var hmac = new HMACSHA256(key)) frame.AddRange(hmac.ComputeHash(frame.ToArray()));
				frame.AddRange(be(0x0000AA55));
			}
			else
			{
				var body = be(0).Concat(prefix).Concat(payload.Length == 0 ? payload : ecb(key, payload, PaddingMode.PKCS7)).ToArray();
				frame.AddRange(be(0x000055AA)); frame.AddRange(be(seq)); frame.AddRange(be((uint)command)); frame.AddRange(be((uint)(body.Length + 8)));
				frame.AddRange(body);
				frame.AddRange(be(crc32(frame.ToArray()))); frame.AddRange(be(0x0000AA55));
			}
			try { lock (s) s.socket.Send(frame.ToArray()); }
			catch (Exception) { }	// The client has gone; its serve loop ends too
		}

		private static byte[] ecb(byte[] key, byte[] data, PaddingMode padding, bool seal = true)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = key;
				return seal ? aes.EncryptEcb(data, padding) : aes.DecryptEcb(data, padding);
			}
		}

		// AES-GCM with the 16-byte tag after the cipher; opening gives null when the tag fails.
		private static byte[] gcm(byte[] key, byte[] nonce, byte[] data, byte[] aad, bool seal = true)
		{
			using (var aes = new AesGcm(key, 16))
			{
				if (seal)
				{
					var sealedData = new byte[data.Length + 16];
					aes.Encrypt(nonce, data, sealedData.AsSpan(0, data.Length), sealedData.AsSpan(data.Length), aad);
					return sealedData;
				}
				if (data.Length < 16) return null;
				var plain = new byte[data.Length - 16];
				aes.Decrypt(nonce, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain, aad);
				return plain;
			}
		}

		private static uint read32(byte[] b, int at)
		{
			return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
		}

		private static byte[] be(uint v)
		{
			return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
		}

		private static uint crc32(byte[] b)
		{
			var c = 0xFFFFFFFFu;
			foreach (var x in b)
			{
				c ^= x;
				for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			return c ^ 0xFFFFFFFFu;
		}
	}
}
