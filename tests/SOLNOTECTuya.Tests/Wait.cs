/*
 * Time-bounded waiting for the tests, and the collection that keeps port-binding tests apart.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
	[CollectionDefinition("network", DisableParallelization = true)]
	public class NetworkCollection
	{
	}

	public static class Wait
	{
		// True once the condition holds, false when the seconds run out first.
		public static bool until(Func<bool> condition, double seconds)
		{
			var clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > seconds) return false;
				Thread.Sleep(50);
			}
			return true;
		}
	}
}
