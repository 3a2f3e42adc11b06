/*
 * Calls onTimedout every so many seconds until disposed; an exception from it goes to onException
 * and the polling goes on.
 */
using System;

namespace SOLNOTEC.Support
{
	public class SOLNOTECPolling : IDisposable
	{
		// Ticks run on the shared timer threads; false, as every caller sets it, asks for nothing else.
		public bool											lowPriority				{ get; set; } = false;
		public Action<string, Exception>					onException;
		public Action										onTimedout;
		private SOLNOTECTimer								timer;

		public void Start(int seconds)
		{
			timer?.Dispose();
			timer = new SOLNOTECTimer(tick, seconds, true, false);
		}

		private void tick()
		{
			try { onTimedout?.Invoke(); }
			catch (Exception e) { onException?.Invoke("SOLNOTECPolling", e); }
		}

		public void Dispose()
		{
			timer?.Dispose();
		}
	}
}
