/*
 * A one-shot or repeating timer: calls its action once after the given seconds, or every so many
 * seconds when repeat is true, until it is disposed.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECTimer : IDisposable
	{
		private readonly Timer								timer;

		// With immediate false the first call comes after the given seconds; true calls at once.
		public SOLNOTECTimer(Action action, double seconds, bool repeat, bool immediate)
		{
			var period = TimeSpan.FromSeconds(seconds);
			timer = new Timer(s => action(), null, immediate ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
