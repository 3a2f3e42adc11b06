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
			// Only temperature has its flag set, so it prints 21.5 and the four other groups print
			// NONE.
			var w = new SOLNOTECWeatherDevice { ID = "ID", Name = "Name", hasTemperature = true, temperature = 21.5 };
			Assert.Equal("WEATHER: ID:Name,21.5,NONE,NONE,NONE,NONE,0", w.ToString());
		}

		[Fact]
		public void flagsGateTheirValues()
		{
			// windSpeed is set without its flag and does not appear, while the rain flag lets 2.5
			// through. A bare sensor prints unknown, ABSENT, 0, -1, 0 and False as its defaults.
			var w = new SOLNOTECWeatherDevice { ID = "ID", Name = "Name", windSpeed = 3, hasRain = true, rainToday = 2.5 };
			Assert.Equal("WEATHER: ID:Name,NONE,NONE,NONE,False,2.5,NONE,0", w.ToString());
			Assert.Equal("WEATHERSENSOR: s1,Porch,unknown,ABSENT,0,-1,0,False", new SOLNOTECWeatherSensor { id = "s1", name = "Porch" }.ToString());
		}
	}
}
