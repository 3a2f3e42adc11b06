/*
 * Weather station state kept as plain data. A device class adds wind, rain, UV, solar, lightning,
 * battery, forecast, alert, sensor and elevation values to the inherited sensor device, and two
 * classes hold single forecast days and individual sensors. Each group of readings has a has* flag
 * that says whether its values are meaningful, and the ToString methods print compact one-line
 * summaries for logging.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
	{
		/// <summary>
		/// hasWind gates windSpeed, windGust and windDirection in ToString; windLull is never
		/// printed there.
		/// </summary>
		public bool				hasWind					{ get; set; } = false;
		public double			windSpeed				{ get; set; } = 0.0;
		public double			windGust				{ get; set; } = 0.0;
		public double			windLull				{ get; set; } = 0.0;
		public long				windDirection			{ get; set; } = 0;

		public bool				hasRain					{ get; set; } = false;
		public bool				isRaining				{ get; set; } = false;
		public double			rainRate				{ get; set; } = 0.0;
		public double			rainToday				{ get; set; } = 0.0;

		public bool				hasUV					{ get; set; } = false;
		public double			uv						{ get; set; } = 0.0;

		public bool				hasSolarRadiation		{ get; set; } = false;
		public long				solarRadiation			{ get; set; } = 0;

		public bool				hasLightning			{ get; set; } = false;
		public long				lightningDistance		{ get; set; } = 0;
		public long				lightningCount			{ get; set; } = 0;
		/// <summary>
		/// Starts at DateTime.MinValue until a strike time is set.
		/// </summary>
		public DateTime			lightningTime			{ get; set; } = DateTime.MinValue;

		public bool				hasBattery				{ get; set; } = false;
		public double			batteryVolts			{ get; set; } = 0.0;

		public bool				hasForecast				{ get; set; } = false;
		public string			conditions				{ get; set; } = string.Empty;
		/// <summary>
		/// Initialised non-null, so ToString can read forecast.Count without a check; the count is
		/// printed even when hasForecast is false.
		/// </summary>
		public List<SOLNOTECWeatherForecast>	forecast	{ get; set; } = new List<SOLNOTECWeatherForecast>();

		public DateTime			updated					{ get; set; } = DateTime.MinValue;

		public bool				hasAlerts				{ get; set; } = false;
		public List<SOLNOTECWeatherAlert>		alerts		{ get; set; } = new List<SOLNOTECWeatherAlert>();

		public bool				hasSensors				{ get; set; } = false;
		public List<SOLNOTECWeatherSensor>		sensors		{ get; set; } = new List<SOLNOTECWeatherSensor>();

		public bool				isStationPressure		{ get; set; } = false;
		public bool				hasElevation			{ get; set; } = false;
		public double			elevation				{ get; set; } = 0.0;

		public override string ToString()
		{
			// temperature, humidity, ID and Name are inherited. Groups whose flag is false print
			// NONE. With only temperature 21.5 set and no forecasts the result is "WEATHER:
			// ID:Name,21.5,NONE,NONE,NONE,NONE,0".
			return "WEATHER: " + ID + ":" + Name + "," +
				(hasTemperature ? $"{temperature}" : "NONE") + "," +
				(hasHumidity ? $"{humidity}" : "NONE") + "," +
				(hasWind ? $"{windSpeed},{windGust},{windDirection}" : "NONE") + "," +
				(hasRain ? $"{isRaining},{rainToday}" : "NONE") + "," +
				$"{(hasLightning ? $"{lightningCount},{lightningDistance}" : "NONE")},{forecast.Count}";
		}
	}

	public class SOLNOTECWeatherForecast
	{
		public DateTime		date			{ get; set; } = DateTime.MinValue;
		public string		conditions		{ get; set; } = string.Empty;
		public string		icon			{ get; set; } = string.Empty;

		public double		high			{ get; set; } = 0.0;
		public double		low				{ get; set; } = 0.0;
		public long			precipChance	{ get; set; } = 0;

		public override string ToString()
		{
			return $"WEATHERFORECAST: {date} {conditions}, {high}...{low}, CHANCE: {precipChance}";
		}
	}

	public class SOLNOTECWeatherSensor
	{
		public string					id						{ get; set; } = string.Empty;
		public string					name					{ get; set; } = string.Empty;
		/// <summary>
		/// No initialiser, so kind holds the enum's default value until assigned.
		/// </summary>
		public SOLNOTECWeatherSensorKind	kind					{ get; set; }
		public bool						isPresent				{ get; set; } = false;

		public double					temperature				{ get; set; } = 0.0;
		/// <summary>
		/// Defaults to -1, unlike the other numbers, so an unset humidity can be told apart from a
		/// reading of 0.
		/// </summary>
		public long						humidity				{ get; set; } = -1;
		public double					value					{ get; set; } = 0.0;
		public bool						isWet					{ get; set; } = false;

		public override string ToString()
		{
			// ",ABSENT" is added only when isPresent is false; every other field is always
			// printed.
			return $"WEATHERSENSOR: {id},{name},{kind}{(isPresent ? string.Empty : ",ABSENT")},{temperature},{humidity},{value},{isWet}";
		}
	}
}
