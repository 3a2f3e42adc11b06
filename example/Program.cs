/*
 * The host program's part: reads the device-list setting from a file, starts the debug switch and
 * the driver, links the devices and then takes cover commands from standard input.
 *   dotnet run --project example -- <device-list file> [--debug]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.License;

namespace SOLNOTECTuyaExample
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// With no device-list file, the usage line goes to standard error and the exit code is
			// 2; a run that reaches the end returns 0.
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Example <device-list file> [--debug]");
				return 2;
			}
			var errors = new List<string>();
			// Bad or duplicate device lines land in errors instead of throwing, so they are only
			// printed and every device that did parse is still linked.
			var devices = TuyaDeviceInfo.parse(File.ReadAllText(args[0]), errors);
			foreach (var error in errors)
				Console.WriteLine("error: " + error);

			// Debug is on only when some argument equals --debug exactly; both objects are
			// disposed when the command loop ends.
			using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECTuya).Assembly, "Tuya", args.Contains("--debug")))
			using (var tuya = new SOLNOTECTuya())
			{
				debug.Start();
				// The handlers are set before Link is called, so any that Link invokes are already
				// in place.
				tuya.onConsole = debug.Log;
				tuya.onAdd = d => Console.WriteLine("add: " + d);
				tuya.onUpdate = d => Console.WriteLine("update: " + d);
				tuya.onError = e => Console.WriteLine("error: " + e);
				tuya.Link(devices);

				string line;
				while ((line = Console.ReadLine()) != null)
				{
					var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length == 0) continue;
					if (words[0] == "quit") break;
					// A line with only a command word gives a null cover and is reported as an
					// unknown device; quit is checked first, so it still ends the loop.
					var cover = words.Length > 1 ? tuya.covers.FirstOrDefault(c => c.ID == words[1]) : null;
					double percent;
					// Example: 'position abc 40' finds the cover whose ID is abc and calls
					// setPosition(0.4); a missing or non-numeric percent falls through to unknown
					// command.
					if (cover == null)
						Console.WriteLine("unknown device: " + line);
					else if (words[0] == "open") cover.setOpen();
					else if (words[0] == "close") cover.setClose();
					else if (words[0] == "stop") cover.setStop();
					else if (words[0] == "position" && words.Length > 2 && double.TryParse(words[2], out percent)) cover.setPosition(percent / 100);
					else Console.WriteLine("unknown command: " + line);
				}
			}
			return 0;
		}
	}
}
