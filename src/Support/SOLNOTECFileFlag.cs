/*
 * A flag held by the presence of a file: isSet is true while a file called name exists in folder.
 * Start counts a file present then as a change, and then checks every second, calling onChanged on
 * each change. A relative folder is taken under the program's current directory.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<string, Exception>					onException;
		public Action<bool>									onChanged;
		private readonly string								path;
		private SOLNOTECTimer								timer;
		private bool										lastSet										= false;

		public SOLNOTECFileFlag(string folder, string name)
		{
			path = Path.Combine(Path.GetFullPath(folder), name);
		}

		// A missing folder means not set.
		public bool isSet
		{
			get { return File.Exists(path); }
		}

		public void Start()
		{
			check();
			timer = new SOLNOTECTimer(check, 1, true, false);
		}

		private void check()
		{
			try
			{
				var b = isSet;
				if (b == lastSet) return;
				lastSet = b;
				onChanged?.Invoke(b);
			}
			catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag " + path, e); }
		}

		public void Dispose()
		{
			timer?.Dispose();
		}
	}
}
