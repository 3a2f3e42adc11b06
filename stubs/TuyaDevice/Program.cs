/*
 * Starts one stand-in Tuya cover (see TuyaDevice.cs; it is not a real device):
 *   dotnet run --project stubs/TuyaDevice -- <id> <local key> <3.3|3.4|3.5> [port] [--broadcast]
 */
using System;
using System.Linq;
using System.Threading;

namespace TuyaStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var words = args.Where(a => a != "--broadcast").ToArray();
			if (words.Length < 3)
			{
				Console.Error.WriteLine("usage: TuyaDevice <id> <local key> <3.3|3.4|3.5> [port] [--broadcast]");
				return 2;
			}
			var device = new TuyaDevice(words[0], words[1], words[2], words.Length > 3 ? int.Parse(words[3]) : TuyaDevice.cPort, args.Contains("--broadcast"));
			device.onConsole = Console.WriteLine;
			device.Start();
			Console.WriteLine("Tuya stand-in " + words[0] + " version " + words[2] + " on 127.0.0.1:" + device.port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
