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
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", true))
			{
				Assert.True(sw.isOn);
				sw.Logger.displayMessage = shown.Add;
				sw.Log("early");
			}
			Assert.Equal(new[] { "early" }, shown);
		}

		[Fact]
		public void flagFileSwitchesOnAndOff()
		{
			var changes = new List<bool>();
			var flag = Path.Combine("ConfigFolder", typeof(DebugSwitchTests).Assembly.GetName().Name);
			Directory.CreateDirectory("ConfigFolder");
			File.Delete(flag);
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				sw.onChanged = changes.Add;
				sw.Start();
				Assert.False(sw.isOn);

				File.WriteAllText(flag, "");
				Assert.True(Wait.until(() => sw.isOn, 5));
				File.Delete(flag);
				Assert.True(Wait.until(() => !sw.isOn, 5));
			}
			Assert.Equal(new[] { true, false }, changes);
		}

		[Fact]
		public void throwingConditionCountsAsOff()
		{
			var reported = new List<string>();
			using (var sw = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "Tuya", false))
			{
				sw.alsoOn = () => throw new InvalidOperationException("unreadable");
				sw.onException = (message, e) => reported.Add(e.Message);
				sw.Start();
				Assert.False(sw.isOn);
			}
			Assert.Equal(new[] { "unreadable" }, reported);
		}
	}
}
