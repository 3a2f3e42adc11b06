/*
 * Keeps one framed TCP link to a single device and moves it through a fixed cycle. Link builds a
 * fresh SOLNOTECTcp, and its connect callback runs handleLinked: a session handshake where the
 * protocol needs one, then a wait for a first answer, then the ready flag and the keep-alive.
 * Received bytes are reassembled in rxBuffer and decoded by the current TuyaProtocol, and
 * handleFrame routes each frame: it sets answered, wakes the session wait or hands data points to
 * onDps. Every callback carries the link it was made for and does nothing once tcp points at a
 * newer one. Failures go through probeFailed or closeAndReconnect, which clear tcp and schedule
 * Link again on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

#pragma warning disable SOLNOTEC6100
#pragma warning disable SOLNOTEC6200
#pragma warning disable SOLNOTEC6530
#pragma warning disable SOLNOTEC6531
#pragma warning disable CA1307
#pragma warning disable CA2234
#pragma warning disable CA5394
#pragma warning disable CS1591  // Missing XML comment; we will use inline comments instead.
#pragma warning disable CS0067  // Event never used; we want to provide comprehensive events.
#pragma warning disable CS1998  // async method lacks await; hush.
#pragma warning disable CS9113  // Unread parameter; we prefer clarity over this warning.

namespace SOLNOTEC.Devices
{
    /// <summary>One Tuya local-LAN connection: framed TCP, the version probe and the session
    /// handshake, status reads and writes of data points. While linked a keep-alive goes out every
    /// 10 s; 35 s without any frame declares the link dead. Undecodable frames are dropped while
    /// the stream stays up.</summary>
    public class TuyaConnection : IDisposable
    {
        /// <summary>
        /// Default for port; changing port affects only links made after the change.
        /// </summary>
        public const int cPort = 6668;

        private readonly string deviceId;
        private readonly string localKey;
        private readonly bool versionPinned;     // Version given explicitly (e.g. 3.3): never switch.
        /// <summary>
        /// Guards tcp, protocol, sequence, rxBuffer, the timers and the ready flag; onReady,
        /// onVersion and onError are invoked only after it is released.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Holds received bytes across reads so a frame split over several TCP chunks can be
        /// decoded once complete; cleared for every new link so leftovers from an old stream are
        /// not prepended.
        /// </summary>
        private readonly List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Set by handleFrame when a command 4 frame arrives, releasing the 5 s wait in
        /// negotiateSession, with the frame left in sessionReply.
        /// </summary>
        private readonly AutoResetEvent sessionSignal = new AutoResetEvent(false);
        private TuyaProtocol protocol;
        private TuyaMessage sessionReply;
        private SOLNOTECTcp tcp;
        private SOLNOTECTimer keepAliveTimer;       // Keep-alive while linked
        private SOLNOTECTimer reconnectTimer;       // Scheduled reconnect
        /// <summary>
        /// UTC ticks of the last frame received, read and written through Interlocked because
        /// keepAliveTick reads it outside sync.
        /// </summary>
        private long lastRxTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Incremented before each frame is encoded, so the first frame sent carries 2; every
        /// increment happens under sync.
        /// </summary>
        private uint sequence = 1;
        /// <summary>
        /// Volatile because handleLinked polls it every 100 ms while receive callbacks set it.
        /// </summary>
        private volatile bool answered;          // Any in-session frame seen
        /// <summary>
        /// Cleared whenever a link becomes ready, so each run of failures reports at most once.
        /// </summary>
        private bool errorRaised;                // Error already raised
        private volatile bool disposed;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onReady;
        public Action<JObject> onDps;
        public Action<string> onVersion;
        public Action<string> onError;
        /// <summary>
        /// Set only by handleLinked after a frame answered; control and refresh refuse while it is
        /// false.
        /// </summary>
        private bool ready;
        private string currentAddress = string.Empty;

        /// <summary>
        /// Null id or key become empty strings; a version that isVersion accepts pins the
        /// connection to it for good, and any other value leaves probing free.
        /// </summary>
        public TuyaConnection(string id, string localKey, string version)
        {
            this.deviceId = id ?? string.Empty;
            this.localKey = localKey ?? string.Empty;
            this.versionPinned = TuyaProtocol.isVersion(version);
            protocol = new TuyaProtocol(this.localKey, version);
        }

        public string id => deviceId;
        public string address => currentAddress;
        private void setAddress(string value)
        {
            this.currentAddress = value;
        }

        public string version => protocol.version;
        public bool isReady => ready;
        private void setReady(bool value)
        {
            this.ready = value;
        }

        public bool keyIsValid => protocol.keyIsValid;

        /// <summary>The TCP port the next link will use. 6668 by default.</summary>
        public int port { get; set; } = cPort;

        /// <summary>
        /// The link copies onConsole when it is created, so the new sink is also pushed to the
        /// current link.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (sync)
            {
                if (tcp != null)
                {
                    tcp.onConsole = console;
                }
            }
        }

        /// <summary>Connect to ip on the configured port. Non-blocking: the link owns reconnect cadence
        /// thereafter. Returns false when refused (disposed, no address) or when the connect call fails.</summary>
        public bool Link(string ip, string version = null)
        {
            onConsole?.Invoke("TuyaConnection Link(" + deviceId + ", " + ip + ", " + version);
            // Checked again inside the lock because Dispose may run between the two checks.
            if (disposed || string.IsNullOrEmpty(ip)) return false;
            SOLNOTECTcp previous;
            SOLNOTECTcp link = null;
            lock (sync)
            {
                if (disposed) return false;
                // A caller's version hint replaces the protocol only when nothing is pinned, the
                // hint is valid and differs from the current version, and no session is ready.
                if (!versionPinned && TuyaProtocol.isVersion(version) && version != protocol.version && !isReady)
                {
                    protocol = new TuyaProtocol(localKey, version);
                }
                // Same address and still linked: the existing link is kept.
                if (tcp != null && tcp.isLinked && address == ip) return true;
                // A direct Link cancels any pending scheduled reconnect, so two links are not
                // started for one device.
                reconnectTimer?.Dispose(); reconnectTimer = null;
                previous = tcp;
                setAddress(ip);
                // Each callback captures its own link so the handlers can compare it with tcp and
                // ignore a superseded connection.
                link = new SOLNOTECTcp { autoReconnect = true, reconnectDelay = 30, connectTimeout = 5, traceRx = false, onConsole = onConsole, onException = onException, onConnected = () => handleLinked(link), onDisconnected = () => handleDropped(link), onRx = (d) => handleReceive(link, d) };
                tcp = link;
            }
            // The old link is disposed outside the lock after tcp already points at the new one,
            // so its late callbacks fail the link != tcp test.
            previous?.Dispose();
            // Returns only the connect call's result; readiness arrives later through handleLinked
            // and onReady.
            return link.Link(ip, port, false);
        }

        /// <summary>Write data points: command 7 on versions without a session, command 13 inside a
        /// session. Each write takes the next sequence number. True when the frame was sent.</summary>
        public bool control(JObject dps)
        {
            onConsole?.Invoke("TuyaConnection control(" + deviceId + ", " + dps?.ToString(Formatting.None));
            if (dps == null) return false;
            byte[] bytes;
            SOLNOTECTcp link;
            lock (sync)
            {
                // Refused until handleLinked has seen the device answer on this link.
                if (isReady == false || tcp == null) return false;
                long time = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (protocol.needsSession == false)
                {
                    // Form without a session: devId, uid and t as a string, with the data points
                    // beside them.
                    bytes = protocol.encode(TuyaMessage.cControl, ++sequence, new JObject { { "devId", deviceId }, { "uid", deviceId }, { "t", time.ToString() }, { "dps", dps } }.ToString(Formatting.None));
                }
                else
                {
                    // Session form: protocol 5, t as a number, data points nested under data.
                    bytes = protocol.encode(TuyaMessage.cControlNew, ++sequence, new JObject { { "protocol", 5 }, { "t", time }, { "data", new JObject { { "dps", dps } } } }.ToString(Formatting.None));
                }
                link = tcp;
            }
            // Sent outside the lock on the link captured inside it, so a concurrent teardown
            // cannot leave a null tcp here.
            return link.TxSend(bytes);
        }

        /// <summary>A single status query. True when the request was sent.</summary>
        public bool refresh()
        {
            onConsole?.Invoke("TuyaConnection refresh(" + deviceId);
            SOLNOTECTcp link;
            lock (sync) link = isReady ? tcp : null;
            if (link == null) return false;
            // Only the send is confirmed; the reply reaches onDps later through handleFrame.
            queryStatus(link);
            return true;
        }

        // ---- link internals ----

        /// <summary>The post-connect sequence: session handshake where the version needs one, then the
        /// first status read. No answer within 5 s moves on to the next version and reconnects.</summary>
        private void handleLinked(SOLNOTECTcp link)
        {
            onConsole?.Invoke("TuyaConnection link(" + deviceId + ", " + address + ", " + protocol.version);
            try
            {
                lock (sync)
                {
                    // A link replaced before its connect callback ran is ignored.
                    if (link != tcp)
                    {
                        return;
                    }
                    // Fresh stream: leftover bytes and protocol state are discarded, and the
                    // answer flag and silence clock restart from now.
                    rxBuffer.Clear();
                    protocol.reset();
                    answered = false;
                    Interlocked.Exchange(ref lastRxTicks, DateTime.UtcNow.Ticks);
                }
                if (protocol.needsSession == true && !negotiateSession(link))
                {
                    probeFailed(link); return;
                }
                queryStatus(link);
                // Polls every 100 ms for up to 5 s and stops early if the link is replaced or
                // drops; the checks below tell which happened.
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline && answered == false && link == tcp && link.isConnected == true)
                {
                    Thread.Sleep(100);
                }
                if (link != tcp)
                {
                    return;
                }
                // A version that never replies leaves answered false after 5 s, and probeFailed
                // moves on to the next version.
                if (answered == false)
                {
                    probeFailed(link); return;
                }
                lock (sync)
                {
                    if (link != tcp) return;
                    // errorRaised is cleared so a later run of failures can report once more.
                    setReady(true);
                    errorRaised = false;
                }
                var ver = protocol.version;
                this.onConsole?.Invoke("TuyaConnection (" + deviceId + ") ready as " + ver);
                onVersion?.Invoke(ver);
                startKeepAlive(link);
                onReady?.Invoke(true);
            }
            catch (Exception ex) { onException?.Invoke("TuyaConnection link", ex); closeAndReconnect(link, 30); }
        }

        /// <summary>The session: START out, the reply back (type 4), FINISH out. False on timeout,
        /// a rejected frame, or a failed send.</summary>
        private bool negotiateSession(SOLNOTECTcp link)
        {
            onConsole?.Invoke("TuyaConnection session (" + deviceId + ", " + protocol.version);
            // Reset before sending so a stale signal from an earlier attempt cannot satisfy the
            // wait below.
            sessionSignal.Reset();
            sessionReply = null;
            byte[] begin;
            lock (sync)
            {
                begin = protocol.sessionStart(++sequence);
            }
            if (link.TxSend(begin) == false) return false;
            // Waits up to 5 s for handleFrame to deliver the command 4 reply.
            if (!sessionSignal.WaitOne(5000))
            {
                return false;
            }
            if (sessionReply == null) return false;
            byte[] answer;
            lock (sync)
            {
                // A null from sessionAnswer counts as a rejected reply and fails the negotiation.
                answer = protocol.sessionAnswer(sessionReply, ++sequence);
            }
            return answer != null && link.TxSend(answer) == true;
        }

        /// <summary>The read half: full status query (command 10 without a session, command 16 inside one).</summary>
        private void queryStatus(SOLNOTECTcp link)
        {
            onConsole?.Invoke("TuyaConnection queryStatus (" + deviceId);
            byte[] bytes;
            lock (sync)
            {
                string time = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                if (protocol.needsSession == false)
                {
                    bytes = protocol.encode(TuyaMessage.cQuery, ++sequence, new JObject { { "gwId", deviceId }, { "devId", deviceId }, { "uid", deviceId }, { "t", time } }.ToString(Formatting.None));
                }
                else
                {
                    // The session form of the status query carries an empty JSON object.
                    bytes = protocol.encode(TuyaMessage.cQueryNew, ++sequence, "{}");
                }
            }
            // The send result is ignored; a missing reply is caught by the answer wait in
            // handleLinked.
            link.TxSend(bytes);
        }

        /// <summary>The current version did not answer: move to the next version unless pinned. Once
        /// every version has been tried (or the version is pinned) the error is raised once and the
        /// reconnect waits 30 s; otherwise the next version is tried after 2 s.</summary>
        private void probeFailed(SOLNOTECTcp link)
        {
            var cur = protocol.version;
            // Cycles through TuyaProtocol.versions; at the last index the modulo wraps to 0, and
            // an unknown current version gives IndexOf -1, which also lands on index 0.
            var nxt = versionPinned ? cur : TuyaProtocol.versions[(Array.IndexOf(TuyaProtocol.versions, cur) + 1) % TuyaProtocol.versions.Length];
            // Wrapping back to the first version means every version has been tried once, and that
            // is treated like a pinned failure.
            var exhausted = versionPinned || nxt == TuyaProtocol.versions[0];
            this.onConsole?.Invoke("TuyaConnection (" + deviceId + " did not respond as " + cur + ", next " + nxt);
            var raise = false;
            lock (sync)
            {
                if (link != tcp) return;
                // The new protocol is in place before the reconnect, so the next handleLinked
                // speaks the next version.
                if (nxt != cur) protocol = new TuyaProtocol(localKey, nxt);
                // raise is true only for the first such failure since the last ready link.
                if (exhausted == true && errorRaised == false) { raise = errorRaised = true; }
            }
            // 30 s after a full cycle or a pinned failure, 2 s between versions.
            closeAndReconnect(link, exhausted == true ? 30 : 2);
            if (raise) onError?.Invoke("Tuya " + deviceId + " at " + address + " did not respond as " + (versionPinned ? cur : string.Join(", ", TuyaProtocol.versions)) + "; power cycle came after correcting an address which was responding from a prior power cycle.");
        }

        /// <summary>
        /// Runs on the link's disconnect. The link was created with autoReconnect, so only
        /// readiness and the keep-alive are cleared here.
        /// </summary>
        private void handleDropped(SOLNOTECTcp link)
        {
            onConsole?.Invoke("TuyaConnection Disconnect(" + deviceId);
            bool drop;
            lock (sync)
            {
                if (link != tcp) return;
                drop = isReady;
                setReady(false);   // Control refuses until the link and session are whole again.
            }
            stopKeepAlive();
            // onReady(false) fires only if the link had been ready, and never after Dispose.
            if (drop && disposed == false) onReady?.Invoke(false);
        }

        /// <summary>TCP reassembly and frame decode; bytes from a superseded connection are ignored.</summary>
        private void handleReceive(SOLNOTECTcp link, byte[] bytes)
        {
            List<TuyaMessage> frames;
            lock (sync)
            {
                if (link != tcp) return;
                rxBuffer.AddRange(bytes);
                // Decoding under the lock keeps rxBuffer and protocol consistent with each other;
                // the frames are handled after the lock is released.
                frames = protocol.decode(rxBuffer);
            }
            foreach (TuyaMessage frame in frames)
            {
                handleFrame(frame);
            }
        }

        private void handleFrame(TuyaMessage msg)
        {
            onConsole?.Invoke(string.Format("TuyaConnection Frame ({0}): 0x{1:X2} return=0x{2:X4} {3} bytes", deviceId, msg.command, msg.returnCode, msg.payload.Length));
            Interlocked.Exchange(ref lastRxTicks, DateTime.UtcNow.Ticks);
            // The session reply is handed to negotiateSession and does not count as an answer.
            if (msg.command == TuyaMessage.cSessionReply) { sessionReply = msg; sessionSignal.Set(); return; }   // Session reply
            if (msg.command == TuyaMessage.cHeartbeat) { answered = true; return; }                          // Keep-alive answer
            // Payloads that are not JSON are either undecodable frames or bare acknowledgements.
            if (msg.payload.Length == 0 || msg.payload[0] != '{')
            {
                if (msg.undecoded == true || msg.returnCode != 0) { return; } // Undecodable: keep stream
                // A clean reply without JSON to a query or a write still counts as an answer for
                // the probe.
                if (msg.command == TuyaMessage.cQuery || msg.command == TuyaMessage.cQueryNew || msg.command == TuyaMessage.cControl || msg.command == TuyaMessage.cControlNew) answered = true;   // ACK
                return;
            }
            try
            {
                var root = JObject.Parse(msg.text);
                answered = true;
                // Data points may sit under data or at the top level; an empty set is not
                // forwarded.
                if ((root["data"]?["dps"] ?? root["dps"]) is JObject dps && dps.Count > 0)
                {
                    onDps?.Invoke(dps);
                }
            }
            catch (Exception ex) { onException?.Invoke("TuyaConnection Frame decode", ex); }
        }

        private void startKeepAlive(SOLNOTECTcp link)
        {
            onConsole?.Invoke("TuyaConnection KeepAlive(" + deviceId);
            stopKeepAlive();
            lock (sync)
            {
                // Repeats every 10 s; no timer is created after Dispose or for a superseded link.
                if (disposed == false && link == tcp) keepAliveTimer = new SOLNOTECTimer(() => keepAliveTick(link), 10, true, false);
            }
        }

        private void stopKeepAlive()
        {
            lock (sync) { keepAliveTimer?.Dispose(); keepAliveTimer = null; }
        }

        /// <summary>One keep-alive tick. A link without any frame for 35 s is closed and reconnected;
        /// a send on a closed socket ends in the disconnect handler.</summary>
        private void keepAliveTick(SOLNOTECTcp link)
        {
            // Stops quietly once the link is no longer ready or has been replaced.
            if (isReady == false || link != tcp) return;
            // With a 10 s tick, about three keep-alives go unanswered before the link is declared
            // dead.
            if ((DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastRxTicks), DateTimeKind.Utc)).TotalSeconds > 35)
            {
                this.onConsole?.Invoke("TuyaConnection (" + deviceId + ") no traffic");
                closeAndReconnect(link, 30); return;
            }
            byte[] bytes;
            lock (sync)
            {
                bytes = protocol.encode(TuyaMessage.cHeartbeat, ++sequence, new JObject { { "gwId", deviceId }, { "devId", deviceId } }.ToString(Formatting.None));
            }
            link.TxSend(bytes);   // Error (closed socket) walks into Disconnect
        }

        /// <summary>Tear this link down and schedule the reconnect after the given seconds. Superseded
        /// connections are no-ops, so an orphaned link can never reconnect underneath a newer one.</summary>
        private void closeAndReconnect(SOLNOTECTcp link, int seconds)
        {
            onConsole?.Invoke("TuyaConnection Error(" + deviceId);
            // The reconnect timer's closure retries this address.
            string reconnectAddress = address;
            bool wasReady;
            lock (sync)
            {
                if (link != tcp || disposed == true) return;
                wasReady = isReady;
                setReady(false);
                // Clearing tcp first turns every later callback of this link into a no-op before
                // it is disconnected.
                tcp = null;
                // Replaces any pending reconnect; the timer calls Link once after that many seconds, and
                // because tcp is null Link builds a fresh connection.
                reconnectTimer?.Dispose(); reconnectTimer = new SOLNOTECTimer(() => Link(reconnectAddress), seconds, false, false);
            }
            stopKeepAlive();
            // Disconnect runs on a pool thread, so the caller, possibly a callback of this same
            // link, does not wait on it.
            ThreadPool.QueueUserWorkItem(b => link.Disconnect());
            if (wasReady) onReady?.Invoke(false);
        }

        /// <summary>Shut the connection down for good: no reconnects, link torn down.</summary>
        public void Dispose()
        {
            onConsole?.Invoke("TuyaConnection Dispose(" + deviceId);
            // Set before the lock so Link and closeAndReconnect refuse from now on.
            disposed = true;
            SOLNOTECTcp link;
            lock (sync)
            {
                reconnectTimer?.Dispose();
                keepAliveTimer?.Dispose();
                link = tcp; tcp = null;
            }
            link?.Dispose();
        }
    }
}
