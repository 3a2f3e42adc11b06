/*
 * Manages covers on the local network. Link reconciles the given device list with open sessions,
 * starts UDP listeners whose broadcasts supply device IP addresses, and then waits up to ten
 * seconds for devices to report. Each DeviceLink pairs a device's settings, its session, and a
 * TuyaCover that is created only when the first data-point report passes the cover check. Session
 * callbacks run through commDps, commError and commReady, read and change links under mLock, and
 * raise caller callbacks outside it. Dispose sets mClose and empties both tables, after which Link
 * returns at once, and a Link already under way adds no sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public class SOLNOTECTuya : IDisposable
	{
		public Action<string>					onConsole;
		public Action<string, Exception>		onException;
		public Action<string>					onError;
		public Action<SOLNOTECBaseDevice>			onAdd;
		public Action<SOLNOTECBaseDevice>			onUpdate;
		public Action							onBegin;
		public Action							onEnd;

		/// <summary>
		/// Copied onto covers when they are created in commDps and again on every Link.
		/// </summary>
		public bool								reversed				{ get; set; } = false;

		/// <summary>
		/// A snapshot taken under the lock; devices not yet recognised as covers are left out.
		/// </summary>
		public List<TuyaCover>					covers
		{
			get
			{
				lock (mLock)
				{
					return mConnections
						.Values
						.Where(d => d.cover != null)
						.Select(d => d.cover)
						.ToList();
				}
			}
		}

		/// <summary>
		/// One per device id. available becomes true on the first report. invalidControlDp marks
		/// devices whose reports fail the cover check, so Link stops waiting for them.
		/// </summary>
		private sealed class DeviceLink
		{
			public TuyaDeviceInfo				info						= null;
			public volatile TuyaConnection		connection					= null;
			public TuyaCover					cover						= null;
			public bool							available					= false;
			public bool							invalidControlDp			= false;
		}

		private volatile bool										mClose		= false;

		private readonly object										mLock		= new object();

		private readonly Dictionary<string, DeviceLink>				mConnections
																				= new Dictionary<string, DeviceLink>();
		private readonly List<SOLNOTECUdpListener>						mListeners	= new List<SOLNOTECUdpListener>();

		private static readonly int[]								kDiscoveryPorts = { 6666, 6667, 7000 };
		/// <summary>
		/// Used by connect only when a device's own port is not positive. For example, device.port
		/// 0 gives 6668.
		/// </summary>
		private int													mPort		= TuyaConnection.cPort;

		public SOLNOTECTuya()
		{
		}

		/// <summary>
		/// Sessions, covers and listeners created later take onConsole when they are built, so this
		/// only needs to update existing ones.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			onConsole = console;
			lock (mLock)
			{
				foreach (var chan in mConnections.Values)
				{
					chan.connection.setConsole(console);
					if (chan.cover != null)
						chan.cover.onConsole = console;
				}
				foreach (var listener in mListeners)
					listener.onConsole = console;
			}
		}

		public int								port
		{
			get { return mPort; }
			set { mPort = value; }
		}

		public void Link(IEnumerable<TuyaDeviceInfo> devices)
		{
			onConsole?.Invoke("Link()");

			if (mClose)
				return;

			onBegin?.Invoke();
			try
			{
				var deviceInfo	= (devices ?? Enumerable.Empty<TuyaDeviceInfo>()).ToList();
				var removed		= new List<DeviceLink>();
				var changed		= new List<TuyaConnection>();
				var links		= new List<DeviceLink>();
				var errors		= new List<string>();
				var covers		= new List<TuyaCover>();

				lock (mLock)
				{
					// A Dispose that ran after the check above has emptied the tables; nothing is
					// added back to them.
					if (mClose)
						deviceInfo.Clear();

					// Ids missing from the new list are dropped here, but their sessions are
					// disposed only after the lock is released.
					foreach (var id in mConnections.Keys.ToList())
					{
						if (deviceInfo.Any(d => d.id == id))
							continue;

						removed.Add(mConnections[id]);
						mConnections.Remove(id);
					}

					foreach (var info in deviceInfo)
					{
						DeviceLink chan;

						if (mConnections.TryGetValue(info.id, out chan))
						{
							var oldInfo = chan.info;

							// A change of key, version or port needs a new session. The old one is
							// kept for disposal, and the new one is built around the same chan, so
							// its callbacks still reach this link.
							if (info.localKey != oldInfo.localKey ||
								info.version != oldInfo.version ||
								info.port != oldInfo.port)
							{
								changed.Add(chan.connection);
								chan.connection = connect(chan, info);
							}

							// An empty address or name keeps the previous value, so an address
							// learned from a broadcast survives a re-link.
							if (info.address.Length == 0)
								info.address = oldInfo.address;

							if (info.name.Length == 0)
								info.name = oldInfo.name;

							chan.info = info;

							if (chan.cover != null)
							{
								chan.cover.setControlDp(info.controlDp);
								chan.cover.setWords(info.words);
								covers.Add(chan.cover);
							}
						}
						else
						{
							chan					= new DeviceLink { info = info };
							chan.connection			= connect(chan, info);
							mConnections[info.id]	= chan;
						}

						// Errors are collected here and reported only after the lock is released.
						if (!chan.connection.keyIsValid)
							errors.Add("Device " + info.id + " has invalid local key. Check key in Tuya cloud account");

						links.Add(chan);
					}
				}

				foreach (var cover in covers)
					cover.reversed = reversed;

				foreach (var error in errors)
					onError?.Invoke(error);

				// Replaced and removed sessions are disposed outside the lock because disposing
				// them may call back into commError or commReady.
				foreach (var connection in changed)
					connection.Dispose();

				foreach (var chan in removed)
				{
					chan.connection.Dispose();
					chan.cover?.Dispose();
				}

				// The listeners start before the connect loop, so devices with no address can
				// still get one from a broadcast.
				startListeners();

				foreach (var chan in links)
				{
					if (chan.info.address.Length > 0)
						chan.connection.Link(chan.info.address, null);
				}

				// The wait ends once every device that has not failed the cover check is
				// available, with polls every 200 ms. If there are no such devices, All is true
				// and the loop exits on the first pass.
				var timeout = DateTime.UtcNow.AddSeconds(10);
				while (!mClose && DateTime.UtcNow < timeout)
				{
					lock (mLock)
					{
						if (mConnections.Values.Where(d => !d.invalidControlDp).All(d => d.available))
							break;
					}
					Thread.Sleep(200);
				}

				lock (mLock)
				{
					foreach (var chan in mConnections.Values.Where(d => !d.available))
						onConsole?.Invoke("Link() device " + chan.info.id + " not reachable at " + (chan.info.address.Length > 0 ? chan.info.address : "unknown address") + ".");
				}
			}
			catch (Exception e)
			{
				// Failures are reported rather than thrown, so onEnd still follows onBegin.
				onException?.Invoke("Link()", e);
			}
			onEnd?.Invoke();
		}

		private TuyaConnection connect(DeviceLink chan, TuyaDeviceInfo device)
		{
			onConsole?.Invoke($"Link() opening session for [{device}]");
			var connection					= new TuyaConnection(device.id, device.localKey, device.version);
			connection.port					= device.port > 0 ? device.port : port;
			connection.onConsole			= onConsole;
			connection.onException			= onException;
			// Each callback captures chan, so reports reach the link even after its session is
			// replaced.
			connection.onError				= s => commError(chan, s);
			connection.onDps				= dps => commDps(chan, dps);
			connection.onReady				= r => commReady(chan, r);
			return connection;
		}

		private void startListeners()
		{
			onConsole?.Invoke("Link() startListeners()");
			lock (mLock)
			{
				// Listeners are created only once; later Link calls reuse them, and none are
				// created after Dispose.
				if (mListeners.Count > 0 || mClose)
					return;

				foreach (var port in kDiscoveryPorts)
				{
					var listener			= new SOLNOTECUdpListener(port);
					listener.traceRx		= false;
					listener.onConsole		= onConsole;
					listener.onException	= onException;
					listener.onDataBytes	= broadcastReceived;
					mListeners.Add(listener);
				}
			}

			// Start runs outside the lock on a copy of the list.
			foreach (var listener in mListeners.ToList())
				listener.Start();
		}

		private void assignIPFromBroadcast(IPEndPoint endpoint, byte[] bytes)
		{
			try
			{
				var decrypted					= TuyaProtocol.decodeBroadcast(bytes);
				if (decrypted == null)
					return;
				var obj							= JObject.Parse(decrypted);
				// gwId is preferred and devId is the fallback.
				var devId						= (string)(obj["gwId"] ?? obj["devId"]) ?? string.Empty;
				var ip							= (string)obj["ip"] ?? string.Empty;
				// When the payload has no ip, the sender's address is used.
				if (ip.Length == 0)
					ip							= endpoint.Address.ToString();
				var product						= (string)obj["productKey"] ?? string.Empty;

				DeviceLink chan;
				lock (mLock)
				{
					// Broadcasts from unknown ids are ignored, and so are those whose ip already
					// matches both the stored address and the session's address; otherwise the
					// session is re-linked to the new address.
					if (!mConnections.TryGetValue(devId, out chan) || (chan.info.address == ip && chan.connection.address == ip))
						return;

					chan.info.address			= ip;
				}

				onConsole?.Invoke("Link() device " + devId + " broadcasting from " + ip + " product=" + product + ".");
				chan.connection.Link(ip, (string)obj["version"]);
			}
			catch (Exception ex)
			{
				onException?.Invoke("assignIPFromBroadcast()", ex);
			}
		}

		private void commDps(DeviceLink chan, JObject dps)
		{
			onConsole?.Invoke($"Link() commDps(), deviceId = {chan.info.id}, dps = {dps.ToString(Formatting.None)}");

			TuyaCover cover;
			var addCover					= false;
			string invalidControlDps		= null;

			lock (mLock)
			{
				chan.available				= true;
				// A link is classified on its first report. A link marked invalid stays coverless,
				// and its error is reported only once.
				if (chan.cover == null && !TuyaCover.isCover(dps, chan.info.controlDp))
				{
					if (!chan.invalidControlDp)
						invalidControlDps		= "Device " + chan.info.id + " not a cover " + string.Join(",", dps.Properties().Select(p => p.Name)) + ": configure DP class as SOLNOTECTuya Sensor";
					chan.invalidControlDp		= true;
				}
				else if (chan.cover == null)
				{
					// Names fall back to the last four id characters, so "abcdef12ab" becomes
					// "Tuya 12AB".
					var name					= chan.info.name.Length > 0 ? chan.info.name : "Tuya " + deviceSuffix(chan.info.id);
					// The send delegate reads chan.connection each time it is called, so a
					// replaced session is used automatically.
					chan.cover					= new TuyaCover(chan.info.id, name, chan.info.address, chan.info.controlDp, d => chan.connection.control(d));
					chan.cover.reversed			= reversed;
					chan.cover.setWords(chan.info.words);
					chan.cover.onConsole		= onConsole;
					chan.cover.onException		= onException;
					chan.cover.FirmwareVersion	= chan.connection.version;
					chan.cover.onChanged		= c => onUpdate?.Invoke(c);
					addCover					= true;
				}
				cover							= chan.cover;
			}

			if (invalidControlDps != null)
				onError?.Invoke(invalidControlDps);

			if (cover == null)
				return;

			cover.Address						= chan.connection.address;
			cover.isAvailable					= true;

			if (addCover)
			{
				//	suppress events until device is registered
				cover.onChanged					= null;
				cover.update(dps);
				cover.onChanged					= c => onUpdate?.Invoke(c);
				// onAdd fires only after the initial state is applied, and from then on updates go
				// to onUpdate.
				onAdd?.Invoke(cover);
			}
			else
				cover.update(dps);
		}

		private void commError(DeviceLink chan, string error)
		{
			onConsole?.Invoke($"Link() commError(), deviceId = {chan.info.id}, error = {error}");

			TuyaCover cover;
			lock (mLock)
			{
				cover					= chan.cover;
			}
			if (cover == null)
				return;
			// Does nothing until a cover exists; otherwise it marks the cover unavailable and
			// reports it through onUpdate.
			cover.isAvailable			= false;
			onUpdate?.Invoke(cover);
		}

		private void commReady(DeviceLink chan, bool ready)
		{
			onConsole?.Invoke($"Link() commReady(), deviceId = {chan.info.id}, ready = {ready}");

			TuyaCover cover;
			lock (mLock)
			{
				cover					= chan.cover;
			}
			if (cover == null)
				return;
			// Availability follows the session's ready flag, whether it is true or false.
			cover.isAvailable			= ready;
			onUpdate?.Invoke(cover);
		}

		private static string deviceSuffix(string id)
		{
			// Ids of four characters or fewer are upper-cased whole.
			if (id.Length <= 4)
				return id.ToUpperInvariant();

			return id.Substring(id.Length - 4).ToUpperInvariant();
		}

		public void Dispose()
		{
			onConsole?.Invoke("Dispose() closing");

			// Set before the tables are cleared, so a Link in progress stops waiting and
			// startListeners adds no new listeners.
			mClose						= true;
			List<DeviceLink> chans;
			List<SOLNOTECUdpListener> listeners;
			lock (mLock)
			{
				chans					= mConnections.Values.ToList();
				listeners				= mListeners.ToList();
				mConnections.Clear();
				mListeners.Clear();
			}

			// Disposal runs outside the lock, on the copied lists.
			foreach (var chan in chans)
			{
				chan.connection.Dispose();
				chan.cover?.Dispose();
			}

			foreach (var listener in listeners)
				listener.Dispose();
		}

		private void broadcastReceived(IPEndPoint endpoint, byte[] bytes)
		{
			assignIPFromBroadcast(endpoint, bytes);
		}
	}
}
