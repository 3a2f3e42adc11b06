/*
 * The device-list setting read by TuyaDeviceInfo.parse.
 */
using System.Collections.Generic;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class DeviceListTests
	{
		[Fact]
		public void readsDevicesAndReportsBadLines()
		{
			var errors = new List<string>();
			var devices = TuyaDeviceInfo.parse("bf01: 0123456789abcdef 3.4 127.0.0.1:6670 DPS20 Words=reversed Type B blind\nbf02: short", errors);

			var d = Assert.Single(devices);
			Assert.Equal(("bf01", "0123456789abcdef", "3.4", "127.0.0.1", 6670, 20, "reversed", "Type B blind"),
				(d.id, d.localKey, d.version, d.address, d.port, d.controlDp, d.words, d.name));
			Assert.Equal("Could not read a device from 'bf02: short'", Assert.Single(errors));
		}
	}
}
