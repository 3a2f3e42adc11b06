/*
 * The plain data every device carries: its identity, where it is, what it is, whether it is ready
 * and reachable, and the console and exception sinks its owner hands in.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		public string			ID						{ get; set; } = string.Empty;
		public string			Name					{ get; set; } = string.Empty;
		public string			Address					{ get; set; } = string.Empty;
		public string			Manufacturer			{ get; set; } = string.Empty;
		public string			Model					{ get; set; } = string.Empty;
		public string			FirmwareVersion			{ get; set; } = string.Empty;

		public bool				isInitialized			{ get; set; } = false;
		public bool				isAvailable				{ get; set; } = false;

		public Action<string>				onConsole;
		public Action<string, Exception>	onException;
	}

	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool				hasTemperature			{ get; set; } = false;
		public double			temperature				{ get; set; } = 0.0;
		public bool				hasHumidity				{ get; set; } = false;
		public double			humidity				{ get; set; } = 0.0;
	}

	// A device shown as a list of buttons; coverType says which kind of cover it serves.
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECCoverCat	coverType				{ get; set; } = SOLNOTECCoverCat.shade;
	}

	// An alert of a weather station.
	public class SOLNOTECWeatherAlert
	{
	}

	public enum SOLNOTECWeatherSensorKind
	{
		unknown,		// Not yet assigned
	}
}
