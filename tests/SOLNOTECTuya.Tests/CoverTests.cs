/*
 * The cover model, TuyaCover, fed reports through update and writing through a send callback.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class CoverTests
	{
		/// <summary>
		/// Every write the cover makes, as compact JSON and in order; the tests read the latest one
		/// with sent[^1].
		/// </summary>
		private readonly List<string> sent = new List<string>();
		/// <summary>
		/// Value the send callback returns; failedSendLeavesState sets it to false so that the
		/// cover sees its write refused.
		/// </summary>
		private bool accept = true;

		private TuyaCover cover()
		{
			// The callback serialises the outgoing data points without indentation, so expected
			// writes compare as exact strings such as {"1":"opened"}.
			return new TuyaCover("bf01", "Hall", "127.0.0.1", 1, d => { sent.Add(d.ToString(Newtonsoft.Json.Formatting.None)); return accept; });
		}

		/// <summary>
		/// With control point 1 the cases use points 1, 2 and 3; with 0 a report on point 2 counts,
		/// and with 20 the string "100" on point 22 counts, so the points follow the control point.
		/// Rejected cases are an unknown word, a numeric control value, a position of 150 and a
		/// position of -1.
		/// </summary>
		[Theory]
		[InlineData("{\"1\":\"Reversed_Close\"}", 1, true)]
		[InlineData("{\"1\":\"invert_open\"}", 1, true)]
		[InlineData("{\"1\":\"invert_closed\"}", 1, true)]
		[InlineData("{\"1\":\"invert_stop\",\"2\":50,\"3\":50}", 1, true)]
		[InlineData("{\"1\":\"open\"}", 1, false)]
		[InlineData("{\"1\":1,\"3\":50}", 1, false)]
		[InlineData("{\"3\":150,\"2\":50}", 1, false)]
		[InlineData("{\"2\":55}", 0, true)]
		[InlineData("{\"22\":\"100\"}", 20, true)]
		[InlineData("{\"2\":-1}", 1, false)]
		public void recognisesCovers(string dps, int controlDp, bool expected)
		{
			Assert.Equal(expected, TuyaCover.isCover(JObject.Parse(dps), controlDp));
		}

		[Fact]
		public void stateDataPointOutranksPosition()
		{
			var c = cover();
			c.update(JObject.Parse("{\"2\":70}"));
			// Position is the reported percent divided by 100, so 70 gives 0.7.
			Assert.Equal(0.7, c.position);
			// Once point 3 has reported 40, a later 70 on point 2 no longer moves position, which
			// stays at 0.4.
			c.update(JObject.Parse("{\"3\":40}"));
			c.update(JObject.Parse("{\"2\":70}"));
			Assert.Equal(0.4, c.position);

			// Moving the control point to 20 shifts the position points: 21 now reads 60 as 0.6,
			// and setPosition(0.25) writes 25 back on point 21.
			c.setControlDp(20);
			c.update(JObject.Parse("{\"21\":60}"));
			Assert.Equal(0.6, c.position);
			c.setPosition(0.25);
			Assert.Equal("{\"21\":25}", sent[^1]);
			c.Dispose();
		}

		[Fact]
		public void withoutPositionOpensOrCloses()
		{
			var c = cover();
			// No position has been reported, so setPosition can only open or close: 0.5 writes
			// opened, and 0.4 writes closed with isOn expected true.
			c.setPosition(0.5);
			Assert.Equal(("{\"1\":\"opened\"}", SOLNOTECMoveState.opening), (sent[^1], c.state));
			c.setPosition(0.4);
			Assert.Equal(("{\"1\":\"closed\"}", SOLNOTECMoveState.closing, true), (sent[^1], c.state, c.isOn));
			c.Dispose();
		}

		[Fact]
		public void failedSendLeavesState()
		{
			var c = cover();
			// The callback now refuses, so setOpen is expected to leave the state unknown instead
			// of moving.
			accept = false;
			c.setOpen();
			Assert.Equal(SOLNOTECMoveState.unknown, c.state);
		}

		[Fact]
		public void reversedRedrawsAndWritesMirrored()
		{
			var c = cover();
			c.update(JObject.Parse("{\"3\":30}"));
			Assert.Equal((0.3, SOLNOTECMoveState.stopped), (c.position, c.state));

			// Turning reversed on redraws at once, so 0.3 becomes 1 - 0.3 = 0.7, and
			// setPosition(0.3) writes (1 - 0.3) x 100 = 70 on point 2.
			c.reversed = true;
			Assert.Equal(0.7, c.position);
			c.setPosition(0.3);
			Assert.Equal("{\"2\":70}", sent[^1]);
			c.Dispose();
		}

		[Fact]
		public void wordFamiliesFollowSettingsAndReports()
		{
			var c = cover();
			// The expected writes trace the word family. With words set to reversed, setOpen
			// writes reversed. After an invert_open report, stop and close use invert_stop and
			// invert_closed, even after a plain opened report. Clearing the words with null brings
			// closed back.
			c.setWords("reversed");
			c.setOpen();
			c.update(JObject.Parse("{\"1\":\"invert_open\"}"));
			c.setStop();
			c.update(JObject.Parse("{\"1\":\"opened\"}"));
			c.setClose();
			c.setWords(null);
			c.setClose();
			Assert.Equal(new[] { "{\"1\":\"reversed\"}", "{\"1\":\"invert_stop\"}", "{\"1\":\"invert_closed\"}", "{\"1\":\"closed\"}" }, sent);
			c.Dispose();
		}

		[Fact]
		public void silentCoverSettlesAfterTheWindow()
		{
			var c = cover();
			// Starting from 0, after an open command and a report of 50 the cover stays opening;
			// with no further report it is expected to settle as stopped at 0.5 within six
			// seconds.
			c.update(JObject.Parse("{\"3\":0}"));
			c.setOpen();
			c.update(JObject.Parse("{\"3\":50}"));
			Assert.Equal(SOLNOTECMoveState.opening, c.state);
			Assert.True(Wait.until(() => c.state == SOLNOTECMoveState.stopped, 6));
			Assert.Equal(0.5, c.position);
		}
	}
}
