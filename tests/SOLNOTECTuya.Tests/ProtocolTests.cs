/*
 * The device protocol of TuyaProtocol: framing, sealing and the session handshake.
 */
using System.Collections.Generic;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class ProtocolTests
	{
		private const string cKey = "0123456789abcdef";

		[Theory]
		[InlineData("3.3")]
		[InlineData("3.4")]
		[InlineData("3.5")]
		public void frameRoundTrips(string version)
		{
			var rx = new List<byte>(new TuyaProtocol(cKey, version).encode(TuyaMessage.cControl, 42, "{\"dps\":{\"1\":\"opened\"}}"));

			var m = Assert.Single(new TuyaProtocol(cKey, version).decode(rx));
			Assert.Equal((7, 42u, "{\"dps\":{\"1\":\"opened\"}}", false), (m.command, m.seq, m.text, m.undecoded));
			Assert.Empty(rx);
		}
	}
}
