/*
 * The driver's diagnostic log: messages logged between Start and Stop go to displayMessage, and
 * all others are dropped.
 */
using System;

namespace SOLNOTEC.Support
{
	public class SOLNOTECLogger
	{
		public Action<string>								displayMessage;
		private volatile bool								running										= false;

		public void Start()
		{
			running = true;
		}

		public void Stop()
		{
			running = false;
		}

		public void Log(string message)
		{
			if (running) displayMessage?.Invoke(message);
		}
	}
}
