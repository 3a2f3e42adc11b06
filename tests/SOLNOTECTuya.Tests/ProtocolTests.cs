/*
 * The device protocol of TuyaProtocol: framing, sealing and the session handshake.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class ProtocolTests
	{
		private const string cKey = "0123456789abcdef";
		private const string cJson = "{\"dps\":{\"1\":\"opened\"}}";

		[Theory]
		[InlineData("3.3")]
		[InlineData("3.4")]
		[InlineData("3.5")]
		public void frameRoundTrips(string version)
		{
			// encode returns a whole frame, and decode removes the bytes it consumes from the
			// list, so an empty rx afterwards shows the frame was used up exactly.
			var rx = new List<byte>(new TuyaProtocol(cKey, version).encode(TuyaMessage.cControl, 42, cJson));

			var m = Assert.Single(new TuyaProtocol(cKey, version).decode(rx));
			// cControl is expected to be command 7, and undecoded false means the payload opened
			// with the key.
			Assert.Equal((7, 42u, cJson, false), (m.command, m.seq, m.text, m.undecoded));
			Assert.Empty(rx);
		}

		[Fact]
		public void streamIsReassembledAndResynced()
		{
			var p = new TuyaProtocol(cKey, "3.3");
			var first = p.encode(TuyaMessage.cControl, 1, cJson);
			// With only the first 20 bytes, decode yields nothing and keeps them; adding the rest
			// completes the frame.
			var rx = new List<byte>(first.Take(20));

			Assert.Empty(p.decode(rx));
			rx.AddRange(first.Skip(20));
			Assert.Equal(1u, Assert.Single(p.decode(rx)).seq);

			// Three stray bytes before two frames are skipped, and both frames come out of a
			// single call in order.
			rx.AddRange(new byte[] { 1, 2, 3 });
			rx.AddRange(p.encode(TuyaMessage.cQuery, 2, cJson));
			rx.AddRange(p.encode(TuyaMessage.cHeartbeat, 3, ""));
			Assert.Equal(new uint[] { 2, 3 }, p.decode(rx).Select(m => m.seq));
			Assert.Empty(rx);

			// This byte run gives no usable frame; decode returns nothing and still empties the
			// buffer.
			rx.AddRange(new byte[] { 0, 0, 0x55, 0xAA, 0, 0, 0, 1, 0, 0, 0, 7, 0, 2, 0, 0, 9 });
			Assert.Empty(p.decode(rx));
			Assert.Empty(rx);
		}

		[Theory]
		[InlineData("3.3")]
		[InlineData("3.4")]
		[InlineData("3.5")]
		public void corruptFrameIsDroppedAlone(string version)
		{
			var p = new TuyaProtocol(cKey, version);
			var bad = p.encode(TuyaMessage.cControl, 1, cJson);
			// Flipping one bit at byte 20 spoils that frame only; it is dropped, and the following
			// frame with seq 2 is still returned.
			bad[20] ^= 1;
			var rx = new List<byte>(bad.Concat(p.encode(TuyaMessage.cControl, 2, cJson)));

			Assert.Equal(2u, Assert.Single(p.decode(rx)).seq);
		}

		[Fact]
		public void wrongKeyLeavesPayloadUndecoded()
		{
			// A frame sealed with another key is still split out but flagged undecoded.
			var rx = new List<byte>(new TuyaProtocol("fedcba9876543210", "3.3").encode(TuyaMessage.cControl, 1, cJson));
			Assert.True(Assert.Single(new TuyaProtocol(cKey, "3.3").decode(rx)).undecoded);
		}

		// The client's handshake against a device side built from a second protocol of the same key;
		// the device proves the client nonce with proof, or with the right HMAC when proof is null.
		private static byte[] handshake(TuyaProtocol client, string version, byte[] proof)
		{
			// The device side reads the client nonce as the payload of the session-start frame. It
			// replies with sixteen leading bytes and then the 32-byte proof, 48 bytes in all.
			var device = new TuyaProtocol(cKey, version);
			var clientNonce = Assert.Single(device.decode(new List<byte>(client.sessionStart(1)))).payload;
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(cKey)))
			{
				var reply = device.encode(TuyaMessage.cSessionReply, 2, new byte[16].Concat(proof ?? hmac.ComputeHash(clientNonce)).ToArray());
				return client.sessionAnswer(Assert.Single(client.decode(new List<byte>(reply))), 3);
			}
		}

		[Theory]
		[InlineData("3.4")]
		[InlineData("3.5")]
		public void sessionKeyHoldsUntilReset(string version)
		{
			var client = new TuyaProtocol(cKey, version);
			// An answer before any session start is expected to be null, and so is one after a
			// proof other than the HMAC; neither opens a session.
			Assert.Null(client.sessionAnswer(new TuyaMessage { payload = new byte[48] }, 1));
			Assert.Null(handshake(client, version, new byte[32]));
			Assert.False(client.hasSession);

			// With the right HMAC a session opens, and frames the client then writes cannot be
			// read by a protocol holding only the local key. reset drops the session, so those
			// frames can be read again.
			Assert.NotNull(handshake(client, version, null));
			Assert.True(client.hasSession);
			Assert.Empty(new TuyaProtocol(cKey, version).decode(new List<byte>(client.encode(TuyaMessage.cControlNew, 4, cJson))));

			client.reset();
			Assert.False(client.hasSession);
			Assert.Single(new TuyaProtocol(cKey, version).decode(new List<byte>(client.encode(TuyaMessage.cControlNew, 5, cJson))));
		}

		[Fact]
		public void broadcastAndChecksum()
		{
			var json = Encoding.UTF8.GetBytes("{\"gwId\":\"bf01\",\"ip\":\"127.0.0.1\"}");
			// The packet is four leading bytes, sixteen more bytes, the JSON and eight trailing
			// bytes. decodeBroadcast returns the JSON text, while cutting it to 27 bytes or
			// shifting it by one byte gives null.
			var packet = new byte[] { 0, 0, 0x55, 0xAA }.Concat(new byte[16]).Concat(json).Concat(new byte[8]).ToArray();

			Assert.Equal("{\"gwId\":\"bf01\",\"ip\":\"127.0.0.1\"}", TuyaProtocol.decodeBroadcast(packet));
			Assert.Null(TuyaProtocol.decodeBroadcast(packet.Take(27).ToArray()));
			Assert.Null(TuyaProtocol.decodeBroadcast(packet.Skip(1).ToArray()));
			// 0xCBF43926 is the common CRC-32 check value for the ASCII digits 1 to 9.
			Assert.Equal(0xCBF43926u, TuyaProtocol.crc32(Encoding.ASCII.GetBytes("123456789"), 0, 9));
		}
	}
}
