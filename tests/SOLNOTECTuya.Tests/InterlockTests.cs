/*
 * The interlock list of the UI SDK, CPLLCSDKDeviceListInterlock.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class InterlockTests
	{
		[Fact]
		public void setModeKeepsTheLastChoice()
		{
			// Current starts as the empty string and each setMode replaces it, so after two calls
			// the later mode remains.
			var list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice { Name = "Blinds" }, "mode", 3);
			Assert.Equal(string.Empty, list.Current);

			list.setMode("open");
			list.setMode("closed");
			Assert.Equal("closed", list.Current);
		}
	}
}
