/*
 * The debug-logging switch, SOLNOTECDebugSwitch, and the logger it drives.
 */
using System.Collections.Generic;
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
	}
}
