/*
 * The one-line summaries of the weather-station data classes.
 */
using SOLNOTEC.BaseClass;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class WeatherTests
	{
		[Fact]
		public void summaryPrintsNoneForEmptyGroups()
		{
			var w = new SOLNOTECWeatherDevice { ID = "ID", Name = "Name", hasTemperature = true, temperature = 21.5 };
			Assert.Equal("WEATHER: ID:Name,21.5,NONE,NONE,NONE,NONE,0", w.ToString());
		}
	}
}
