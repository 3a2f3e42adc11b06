/*
 * Holds the on or off state of a driver's diagnostic logging and drives a SOLNOTECLogger from it.
 * The constructor can switch on at once. Start then watches two flag files in the config folder
 * and, when alsoOn is set, polls it on a timer. Every source feeds Changed, which recomputes the
 * state under a lock and fires onChanged only on a real change. Dispose stops the watchers and the
 * logger, and its disposed flag turns later callbacks into no-ops.
 */
using System;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	// Decides whether the driver logs. The switch is on when the driver asks
	// for it at start, when the flag file named after the assembly or the log
	// start flag file is set, or when the extra condition below holds. Logging
	// is started when the switch turns on.
	public class SOLNOTECDebugSwitch : IDisposable
	{

		private SOLNOTECLogger										logger												= new SOLNOTECLogger();

		// --- I/O ---
		public Action<bool> onChanged;             // fires only on real state changes
		public Action<string, Exception> onException;
		public Action<string> onConsole;           // routed to the driver's console handler

		// Extra condition beyond the switch files, e.g. a SIMPL+ flag or an
		// AlwaysOn parameter. Checked on the poll timer; null disables that path.
		public Func<bool> alsoOn;

		// --- fixed at construction ---
		private bool												atStart												= false;
		private Assembly											assembly;
		private string												module												= null;

		// --- state ---
		private bool												switchOn											= false;
		private string												_driverVersion										= "Unknown";
		/// <summary>
		/// Serialises Changed, which both file flags and the poll call.
		/// </summary>
		private object												busy												= new object();
		private SOLNOTECFileFlag										debugOn;
		private SOLNOTECFileFlag										logStart;
		private SOLNOTECPolling										logAlways;

		/// <summary>
		/// The last value read from alsoOn, so a poll acts only when it differs.
		/// </summary>
		private bool												alwaysOnState										= false;
		private bool												disposed											= false;


		/// <summary>
		/// With atStart the switch is on from construction and logging starts before Start. Because
		/// Changed ORs atStart in, it also stays on for good.
		/// </summary>
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			this.assembly											= assembly;
			this.module												= module;
			this.atStart											= atStart;
			isOn													= atStart;
			if (isOn)
				startLogging();
		}
		public SOLNOTECLogger Logger
		{
			get { return logger; }
			private set { logger = value; }
		}
		
		public bool isOn
		{ 
			get { return switchOn; } 
			private set { switchOn = value; }
		}
		
		public string driverVersion
		{
			get { return _driverVersion; }
			private set { _driverVersion = value; }
		}
		
		public void Dispose()
		{
			onConsole?.Invoke("Debug switch is being disposed...");
			disposed = true;

			logAlways?.Dispose();
			debugOn?.Dispose();
			logStart?.Dispose();

			Logger?.Stop();
		}
		
		/// <summary>
		/// alsoOn must be set before Start, as only here is it checked to decide whether polling is
		/// created.
		/// </summary>
		public void Start()
		{
			string name												= assembly.GetName().Name;
			driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
			if (driverVersion == string.Empty)
				driverVersion										= "Unknown";

			onConsole?.Invoke("Debug switch is ready and works..." + name);

			if (atStart)
				CrestronConsole.PrintLine(module + " " + driverVersion + " debug on");

			// One flag is named after the assembly, so each driver can be switched on its own;
			// LogStart is the same name for every assembly.
			debugOn = new SOLNOTECFileFlag("ConfigFolder", name);
			logStart = new SOLNOTECFileFlag("ConfigFolder", "LogStart");
			foreach (var flag in new[] { debugOn, logStart })
			{
				flag.onException										= FlagError;
				flag.onChanged											= FlagChanged;
				flag.Start();
			}

			if (alsoOn == null) return;

			logAlways												= new SOLNOTECPolling
			{
				lowPriority												= false,
				onException												= PollError,
				onTimedout												= CheckAlsoOn
			};
			// Polls CheckAlsoOn with interval 30. The direct call after it applies the current
			// condition without waiting for the first tick.
			logAlways.Start(30);
			CheckAlsoOn();
		}

		// Catches a change to the additional condition. The condition is a
		// variable in another program, so nothing fires when it changes.
		private void CheckAlsoOn()
		{
			if (disposed) return;

			var b												= false;
			// A throwing condition is reported and counts as false, so a failing read turns this
			// source off without stopping the poll.
			try { b												= alsoOn?.Invoke() ?? false; }
			catch (Exception e) { onException?.Invoke("Could not read the log-always condition", e); }

			if (b == alwaysOnState) return;

			alwaysOnState											= b;
			Changed();
		}
		
		public void Log(string message)
		{
			Logger.Log(message);
		}
		
		// Decides whether the switch is on, from the sources above, and reacts
		// to real changes only.
		private void Changed()
		{
			onConsole?.Invoke("The debug switch has changed");
			if (disposed) return;

			bool f;
			lock (busy)
			{
				// Any single source keeps the switch on.
				var b										= atStart || alwaysOnState || (debugOn?.isSet ?? false) || (logStart?.isSet ?? false);

				if (b == isOn)
					return;

				CrestronConsole.PrintLine(module + " " + driverVersion + " Log switch became " + (b ? "on" : "off"));
				isOn										= b;
				if (b) startLogging();
				else Logger.Stop();
				f = b; // Can't send OnChanged inside the lock
			}
			onChanged?.Invoke(f);
		}
		
		private void startLogging()
		{
			Logger.Start();
			// A displayMessage handler set elsewhere is kept; only a missing one gets the console
			// printer.
			if (Logger.displayMessage == null)
				Logger.displayMessage = Display;
		}

		private void FlagError(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}
		
		private void FlagChanged(bool b)
		{
			Changed();
		}	

		private void PollError(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void Display(string message)
		{
			CrestronConsole.PrintLine(module + " " + message);
		}
	}
}
