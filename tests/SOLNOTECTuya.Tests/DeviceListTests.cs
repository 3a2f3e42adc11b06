/*
 * The device-list setting read by TuyaDeviceInfo.parse.
 */
using System.Collections.Generic;
using System.Linq;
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
			// After the ID come a 16-character key, the version, address:port, DPS plus the
			// control point, Words= and the rest as the name. The second line's key is too short,
			// so it becomes an error instead of a device.
			var devices = TuyaDeviceInfo.parse("bf01: 0123456789abcdef 3.4 127.0.0.1:6670 DPS20 Words=reversed Type B blind\nbf02: short", errors);

			var d = Assert.Single(devices);
			Assert.Equal(("bf01", "0123456789abcdef", "3.4", "127.0.0.1", 6670, 20, "reversed", "Type B blind"),
				(d.id, d.localKey, d.version, d.address, d.port, d.controlDp, d.words, d.name));
			Assert.Equal("Could not read a device from 'bf02: short'", Assert.Single(errors));
		}

		[Fact]
		public void separatorsAndKeysAreTakenWhole()
		{
			// Either = or : ends the ID, with spaces allowed around :. The key is the next sixteen
			// characters taken whole, spaces and semicolon included, so "a3 :" gives a key that
			// starts with the colon. A semicolon after the name starts another entry.
			var devices = TuyaDeviceInfo.parse("a1=0123456789abcdef\na2 : 0123456789abcdef\na3 :0123456789abcde\na4: 0123 5678;abcdef 3.4 Hall; a5: 0123456789abcdef Shade");

			Assert.Equal(new[] { "a1", "a2", "a3", "a4", "a5" }, devices.Select(d => d.id));
			Assert.Equal(new[] { "0123456789abcdef", "0123456789abcdef", ":0123456789abcde", "0123 5678;abcdef", "0123456789abcdef" }, devices.Select(d => d.localKey));
			Assert.Equal(("3.4", "Hall", "Shade"), (devices[3].version, devices[3].name, devices[4].name));
		}

		[Fact]
		public void badAddressAndDataPointJoinTheName()
		{
			// Port 70000 is above 65535, and DPS0 and a bare Words are not taken, so all three
			// stay in the name while address, port, control point and words keep their defaults.
			var d = Assert.Single(TuyaDeviceInfo.parse("a1: 0123456789abcdef 127.0.0.1:70000 DPS0 Words"));
			Assert.Equal(("", 0, 1, "", "127.0.0.1:70000 DPS0 Words"), (d.address, d.port, d.controlDp, d.words, d.name));
		}

		[Fact]
		public void brokenAndRepeatedLinesAreReportedAlone()
		{
			var errors = new List<string>();
			// A 13-character key is reported with its line. A repeated ID keeps the first device
			// and is reported as a duplicate. Null input gives an empty list and adds no error.
			var devices = TuyaDeviceInfo.parse("a1: 0123456789abc\na2: 0123456789abcdef First\na2: 0123456789abcdef Second", errors);

			Assert.Equal("First", Assert.Single(devices).name);
			Assert.Equal(new[] { "Could not read a device from 'a1: 0123456789abc'", "a2: Duplicate ID" }, errors);
			Assert.Empty(TuyaDeviceInfo.parse(null, errors));
			Assert.Equal(2, errors.Count);
		}
	}
}
