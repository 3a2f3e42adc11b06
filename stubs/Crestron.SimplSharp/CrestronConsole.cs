/*
 * Stand-in for the processor's console, the one host API the library calls. It is not the
 * processor's own code: PrintLine writes the line to standard output.
 */
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}
	}
}
