/*
 * The network jobs against stand-in covers on 127.0.0.1: linking one device, managing covers,
 * discovery by broadcast and the errors reported on the way.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using TuyaStandIn;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// The network collection turns off parallel runs, so tests that bind local ports do not
	/// overlap.
	/// </summary>
	[Collection("network")]
	public class NetworkTests
	{
		private const string cKey = "0123456789abcdef";

		[Theory]
		[InlineData("3.3", true)]
		[InlineData("3.4", false)]
		[InlineData("3.5", false)]
		public void connectionLinksAndWrites(string version, bool pinned)
		{
			// Port 0 lets the device pick its port, which is read back after Start. Only 3.3 is
			// pinned, so for 3.4 and 3.5 the connection finds the version itself and is expected
			// to report the device's version.
			using (var device = new TuyaDevice("bf01", cKey, version, 0))
			using (var connection = new TuyaConnection("bf01", cKey, pinned ? version : null))
			{
				device.Start();
				var reports = new ConcurrentQueue<JObject>();
				connection.port = device.port;
				connection.onDps = reports.Enqueue;

				Assert.True(connection.Link("127.0.0.1"));
				Assert.True(Wait.until(() => connection.isReady, 30));
				Assert.Equal(version, connection.version);
				// The first report is expected to carry closed on point 1 and position 0 on point
				// 3.
				Assert.Contains(reports, r => (string)r["1"] == "closed" && (int)r["3"] == 0);

				// control returns true once the write is taken, and a later report of 10 on point
				// 3 is expected within five seconds.
				Assert.True(connection.control(new JObject { { "2", 20 } }));
				Assert.True(Wait.until(() => reports.Any(r => (int?)r["3"] == 10), 5));
			}
		}

		[Fact]
		public void managerMovesCovers()
		{
			using (var hall = new TuyaDevice("bf01", cKey, "3.3", 0))
			using (var shade = new TuyaDevice("bf02", "fedcba9876543210", "3.4", 0))
			using (var tuya = new SOLNOTECTuya())
			{
				hall.Start(); shade.Start();
				var added = new ConcurrentQueue<SOLNOTECBaseDevice>();
				var updated = new ConcurrentQueue<SOLNOTECBaseDevice>();
				tuya.onAdd = added.Enqueue;
				tuya.onUpdate = updated.Enqueue;
				// The two devices differ in key and version. The added check runs straight after
				// Link, so both additions must already have happened when it returns.
				tuya.Link(TuyaDeviceInfo.parse("bf01: " + cKey + " 3.3 127.0.0.1:" + hall.port + " Hall\nbf02: fedcba9876543210 3.4 127.0.0.1:" + shade.port + " Shade"));
				Assert.Equal(new[] { "bf01", "bf02" }, added.Select(d => d.ID).OrderBy(i => i));
				// A cover is added on its first report; writes are taken once its link reports ready.
				Assert.True(Wait.until(() => updated.Select(d => d.ID).Distinct().Count() == 2, 5));

				var covers = tuya.covers.ToDictionary(c => c.ID);
				// The positioned cover is expected to end stopped at exactly 0.4 and the other
				// opened, each within ten seconds.
				covers["bf01"].setPosition(0.4);
				covers["bf02"].setOpen();
				Assert.True(Wait.until(() => covers["bf01"].state == SOLNOTECMoveState.stopped && covers["bf01"].position == 0.4, 10));
				Assert.True(Wait.until(() => covers["bf02"].state == SOLNOTECMoveState.opened, 10));
			}
		}

		[Fact]
		public void broadcastSuppliesTheAddress()
		{
			using (var device = new TuyaDevice("bf03", cKey, "3.5", 0, true))
			using (var tuya = new SOLNOTECTuya())
			{
				device.Start();
				tuya.port = device.port;
				// The list line has only the ID and key, so Address and FirmwareVersion are
				// expected to come from the broadcast; tuya.port directs the link to the device's
				// port.
				tuya.Link(TuyaDeviceInfo.parse("bf03: " + cKey));

				// Without the broadcast's version hint the probe would need longer than Link waits.
				var cover = Assert.Single(tuya.covers);
				Assert.Equal(("127.0.0.1", "3.5"), (cover.Address, cover.FirmwareVersion));
			}
		}

		[Fact]
		public void wrongKeyRaisesOneError()
		{
			// The connection's key differs from the device's, so exactly one error is expected
			// within ten seconds, followed by three seconds with no second error and no ready
			// state.
			using (var device = new TuyaDevice("bf01", cKey, "3.3", 0))
			using (var connection = new TuyaConnection("bf01", "fedcba9876543210", "3.3"))
			{
				device.Start();
				var errors = new ConcurrentQueue<string>();
				connection.port = device.port;
				connection.onError = errors.Enqueue;
				connection.Link("127.0.0.1");

				Assert.True(Wait.until(() => errors.Count > 0, 10));
				Assert.False(Wait.until(() => errors.Count > 1 || connection.isReady, 3));
			}
		}

		[Fact]
		public void managerReportsBadKeysAndNonCovers()
		{
			using (var device = new TuyaDevice("bf02", cKey, "3.3", 0))
			using (var tuya = new SOLNOTECTuya())
			{
				device.Start();
				var errors = new ConcurrentQueue<string>();
				tuya.onError = errors.Enqueue;
				// bf01 has sixteen characters ending in a non-ASCII letter and no address. bf02
				// names control point 20, while its error lists points 1, 2 and 3. Each gives one
				// error and neither becomes a cover.
				tuya.Link(TuyaDeviceInfo.parse("bf01: 0123456789abcdeé 3.3\nbf02: " + cKey + " 3.3 127.0.0.1:" + device.port + " DPS20"));

				Assert.True(Wait.until(() => errors.Count == 2, 5));
				Assert.Contains("Device bf01 has invalid local key. Check key in Tuya cloud account", errors);
				Assert.Contains(errors, e => e.StartsWith("Device bf02 not a cover 1,2,3"));
				Assert.Empty(tuya.covers);
			}
		}

		[Fact]
		public void connectionRefusesUntilReadyAndAfterDispose()
		{
			// A connection that was never linked refuses control and refresh, and after Dispose,
			// Link also returns false.
			var connection = new TuyaConnection("bf01", cKey, "3.3");
			Assert.False(connection.control(new JObject { { "1", "opened" } }));
			Assert.False(connection.refresh());
			connection.Dispose();
			Assert.False(connection.Link("127.0.0.1"));
		}

		[Fact]
		public void connectionKeepsItsLinkAndComesBackAfterADrop()
		{
			// This device is disposed by hand partway through, so it sits outside a using block.
			var device = new TuyaDevice("bf01", cKey, "3.3", 0);
			device.Start();
			using (var connection = new TuyaConnection("bf01", cKey, "3.3"))
			{
				var ready = new ConcurrentQueue<bool>();
				connection.port = device.port;
				connection.onReady = ready.Enqueue;
				connection.Link("127.0.0.1");
				Assert.True(Wait.until(() => connection.isReady, 10));
				// Link on a connection that is already ready returns true and raises no second
				// onReady within one second.
				Assert.True(connection.Link("127.0.0.1"));
				Assert.False(Wait.until(() => ready.Count > 1, 1));

				// Dropping the device raises onReady(false). A new device on the same port brings
				// the link back within forty seconds, leaving true, false, true.
				device.Dispose();
				Assert.True(Wait.until(() => ready.Count == 2 && !connection.isReady, 5));
				using (var again = new TuyaDevice("bf01", cKey, "3.3", device.port))
				{
					again.Start();
					Assert.True(Wait.until(() => connection.isReady, 40));
					Assert.Equal(new[] { true, false, true }, ready);
				}
			}
		}

		[Fact]
		public void relinkReconcilesTheList()
		{
			// first and second share one ID. Relinking to second's port must keep the same cover
			// object and drop bf02, which the new list leaves out.
			using (var first = new TuyaDevice("bf01abcd", cKey, "3.3", 0))
			using (var second = new TuyaDevice("bf01abcd", cKey, "3.3", 0))
			using (var other = new TuyaDevice("bf02", cKey, "3.3", 0))
			using (var tuya = new SOLNOTECTuya())
			{
				first.Start(); second.Start(); other.Start();
				tuya.Link(TuyaDeviceInfo.parse("bf01abcd: " + cKey + " 3.3 127.0.0.1:" + first.port + "\nbf02: " + cKey + " 3.3 127.0.0.1:" + other.port));
				var cover = tuya.covers.Single(c => c.ID == "bf01abcd");
				// The line gives no name, so the expected default is Tuya followed by the ID's
				// ending, abcd, in upper case.
				Assert.Equal("Tuya ABCD", cover.Name);

				first.Dispose();
				tuya.Link(TuyaDeviceInfo.parse("bf01abcd: " + cKey + " 3.3 127.0.0.1:" + second.port));
				Assert.Same(cover, Assert.Single(tuya.covers));
				// Writes are refused until the new session is ready, which no report tells apart.
				Assert.True(Wait.until(() => { cover.setOpen(); return cover.isMoving; }, 5));
				// Once a setOpen has been taken, opened is expected within ten seconds.
				Assert.True(Wait.until(() => cover.state == SOLNOTECMoveState.opened, 10));
			}
		}

		[Fact]
		public void linkAfterDisposeReturnsAtOnce()
		{
			// Link on a disposed manager returns without calling onBegin and adds no cover.
			var tuya = new SOLNOTECTuya();
			var begun = false;
			tuya.onBegin = () => begun = true;
			tuya.Dispose();
			tuya.Link(TuyaDeviceInfo.parse("bf01: " + cKey + " 3.3 127.0.0.1:1"));
			Assert.False(begun);
			Assert.Empty(tuya.covers);
		}
	}
}
