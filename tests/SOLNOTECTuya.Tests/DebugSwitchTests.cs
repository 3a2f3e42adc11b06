/*
 * The debug-logging switch, SOLNOTECDebugSwitch, and the logger it drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class DebugSwitchTests
	{
		[Fact]
		public void alsoOnTurnsLoggingOn()
		{
			var changes = new List<bool>();
			var shown = new List<string>();
			// With a third argument of false the switch is off until Start. There alsoOn returning
			// true turns it on, raising onChanged once with true, and the logged line then reaches
			// displayMessage.
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				sw.alsoOn = () => true;
				sw.onChanged = b => changes.Add(b);
				sw.Logger.displayMessage = shown.Add;
				sw.Start();

				Assert.True(sw.isOn);
				sw.Log("moving");
			}
			Assert.Equal(new[] { true }, changes);
			Assert.Equal(new[] { "moving" }, shown);
		}

		[Fact]
		public void atStartIsOnFromConstruction()
		{
			var shown = new List<string>();
			// With a third argument of true the switch is on from construction, before any Start,
			// and logging works straight away.
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", true))
			{
				Assert.True(sw.isOn);
				sw.Logger.displayMessage = shown.Add;
				sw.Log("early");
			}
			Assert.Equal(new[] { "early" }, shown);
		}

		/// <summary>
		/// The flag is a file in ConfigFolder named after the test assembly; while it exists, the
		/// switch is on.
		/// </summary>
		private static readonly string flag = Path.Combine("ConfigFolder", typeof(DebugSwitchTests).Assembly.GetName().Name);

		[Fact]
		public void flagFileSwitchesOnAndOff()
		{
			var changes = new List<bool>();
			var shown = new List<string>();
			// ConfigFolder is relative to the working directory, and any leftover flag is deleted
			// so that the switch starts off.
			Directory.CreateDirectory("ConfigFolder");
			File.Delete(flag);
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				sw.onChanged = changes.Add;
				sw.Logger.displayMessage = shown.Add;
				sw.Start();
				Assert.False(sw.isOn);

				// Each change is awaited for up to five seconds. The line logged while off is
				// expected not to show, giving changes of true, false, true and only two shown
				// lines.
				File.WriteAllText(flag, "");
				Assert.True(Wait.until(() => sw.isOn, 5));
				sw.Log("on");
				File.Delete(flag);
				Assert.True(Wait.until(() => !sw.isOn, 5));
				sw.Log("off");
				File.WriteAllText(flag, "");
				Assert.True(Wait.until(() => sw.isOn, 5));
				sw.Log("on again");
			}
			File.Delete(flag);
			Assert.Equal(new[] { true, false, true }, changes);
			Assert.Equal(new[] { "on", "on again" }, shown);
		}

		[Fact]
		public void flagFilePresentAtStartTurnsOn()
		{
			var changes = new List<bool>();
			var shown = new List<string>();
			Directory.CreateDirectory("ConfigFolder");
			// With the flag already present, Start turns the switch on and onChanged fires once.
			File.WriteAllText(flag, "");
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				sw.onChanged = changes.Add;
				sw.Logger.displayMessage = shown.Add;
				sw.Start();
				Assert.True(sw.isOn);
				sw.Log("started");
			}
			File.Delete(flag);
			Assert.Equal(new[] { true }, changes);
			Assert.Equal(new[] { "started" }, shown);
		}

		[Fact]
		public void throwingConditionCountsAsOff()
		{
			var reported = new List<string>();
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				// A condition that throws leaves the switch off, and its exception reaches
				// onException exactly once.
				sw.alsoOn = () => throw new InvalidOperationException("unreadable");
				sw.onException = (message, e) => reported.Add(e.Message);
				sw.Start();
				Assert.False(sw.isOn);
			}
			Assert.Equal(new[] { "unreadable" }, reported);
		}
	}
}
