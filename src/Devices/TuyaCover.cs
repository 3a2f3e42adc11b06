/*
 * Models one covering on top of a data-point map. The owner feeds decoded reports into update and
 * supplies the send callback that writes commands, and the base-class fields position, state, isOn
 * and hasPosition carry the result. Commands set a target and an opening or closing state through
 * startMotion and arm a motion timer. Reports move the position and re-arm a 4 s window, and
 * settle ends the motion when the target is reached or the timer runs out. Which of the sibling
 * data points supplies the position depends on what the device reports, and all mutable state
 * changes under sync.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

#pragma warning disable SOLNOTEC6100
#pragma warning disable SOLNOTEC6200
#pragma warning disable SOLNOTEC6530
#pragma warning disable SOLNOTEC6531
#pragma warning disable CA2234
#pragma warning disable CS1591  // Missing XML comment; we will use inline comments instead.
#pragma warning disable CS0067  // Event never used; we want to provide comprehensive events.
#pragma warning disable CS1998  // async method lacks await; hush.
#pragma warning disable CS9113  // Unread parameter; we prefer clarity over this warning.

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A shade / blind / curtain on one Tuya local channel. Commands go out through the send
    /// callback; decoded data-point reports come in through update. Positions are 0..100 on the
    /// wire and ride through positionScale; the Control data point carries the words of the
    /// device's vocabulary.
    /// </summary>
    public class TuyaCover : SOLNOTECCoverDevice
    {
        /// <summary>
        /// Guards target, the words, the motion timer and the position fields against the read
        /// thread and command callers.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Returns false when the write was not sent; commands then leave target and state
        /// untouched.
        /// </summary>
        private readonly Func<JObject, bool> send;
        /// <summary>
        /// At most one timeout is pending, because every arm disposes the previous timer.
        /// </summary>
        private SOLNOTECTimer motionTimer;
        private double? target;                           // Commanded target (0..1); cleared when the motion settles
        private string openWord = "opened";               // Control wire words, learned from the device's reports
        private string closeWord = "closed";
        private string stopWord = "fine";
        /// <summary>
        /// Once true, position comes only from stateDp, and positionDp is read only until then.
        /// </summary>
        private bool stateSeen;                           // The reported-position DP (stateDp) has been seen
        /// <summary>
        /// Kept clamped to 0..100 and unreversed, so applyReverse can redraw the position without a
        /// new report.
        /// </summary>
        private double? lastDevicePosition;               // Last position seen (device scale), for reversal
        private bool isReversed;                          // Owner flips this device's polarity
        /// <summary>
        /// Values of zero or below become 1, both in the constructor and in setControlDp.
        /// </summary>
        private int controlDpValue;
        /// <summary>Datapoint carrying the Control enum; the sibling indices follow at +1 and +2.</summary>
        public int controlDp { get => controlDpValue; private set => controlDpValue = value; }
        /// <summary>Position datapoint, written by setPosition.</summary>
        public int positionDp => controlDp + 1;
        /// <summary>Reported position datapoint; once seen it takes precedence over positionDp. Never written.</summary>
        public int stateDp => controlDp + 2;
        /// <summary>Invert the position scale for this device alone.</summary>
        public bool reversed { get => isReversed; set => applyReverse(value); }
        /// <summary>Fires after every change.</summary>
        public Action<TuyaCover> onChanged;

        public TuyaCover(string id, string name, string address, int controlDp, Func<JObject, bool> send)
        {
            this.send = send;
            this.controlDp = controlDp > 0 ? controlDp : 1;
            ID = id; Name = name; Address = address;
            Manufacturer = "Tuya"; Model = "local cover"; Category = SOLNOTECCoverCat.shade;
            hasStop = true; hasTransition = true;
            positionScale.deviceMin = 0; positionScale.deviceMax = 100;   // 0..100 wire, identity mapping
            isInitialized = true;
        }

        /// <summary>True when the report looks like a covering: a known Control word on the control
        /// datapoint, or, without one, a 0..100 number on the reported-position or position sibling.</summary>
        public static bool isCover(JObject dps, int controlDp)
        {
            // A non-positive controlDp falls back to 1, as in the constructor.
            var dp = controlDp > 0 ? controlDp : 1;
            if (dps?[dp.ToString()] is JToken ctl)
            {
                // A control value that is present but not a string rules the report out.
                if (ctl.Type != JTokenType.String) return false;
                var s = ((string)ctl).ToLowerInvariant();
                // The numeric strings 1, 2 and 3 are accepted alongside the words.
                return s == "opened" || s == "fine" || s == "closed" || s == "reversed" || s == "reversed_close" || s == "invert_open" || s == "invert_closed" || s == "invert_stop" || s == "opening" || s == "1" || s == "2" || s == "3";
            }
            // With controlDp 1 and no key 1, key 3 is tried and then key 2; 55 makes it a cover,
            // while 150 or a missing number does not.
            var status = readNumber(dps?[(dp + 2).ToString()]) ?? readNumber(dps?[(dp + 1).ToString()]);
            return status != null && status >= 0 && status <= 100;
        }

        /// <summary>Feed one decoded report in (read thread).</summary>
        public void update(JObject dps)
        {
            onConsole?.Invoke("TuyaCover update(" + ID);
            if (dps == null) return;
            lock (sync)
            {
                JToken cur = dps[controlDp.ToString()];
                // A string on the control data point may switch the vocabulary; words outside the
                // known families leave it unchanged.
                if (cur != null && cur.Type == JTokenType.String) adoptWords((string)cur);
                double? reported = readNumber(dps[stateDp.ToString()]);
                if (reported != null) stateSeen = true;
                // With controlDp 1, a report {"3":40} sets stateSeen, and after that a report
                // {"2":70} no longer moves the position.
                double? pos = reported ?? (stateSeen ? null : readNumber(dps[positionDp.ToString()]));
                double? posD = readNumber(dps[positionDp.ToString()]);
                if (posD != null || reported != null) hasPosition = true;      // Presence of the datapoint, not its value
                if (pos != null)
                {
                    var old = position;
                    // Clamped to 0..100 first; with reversed on, a device value of 30 is taken as
                    // 70 before positionScale maps it.
                    double dev = Math.Min(Math.Max(pos.Value, 0), 100);
                    lastDevicePosition = dev;
                    position = positionScale.fromDevice(isReversed ? 100 - dev : dev);
                    // A first position while nothing is known and no command is pending settles
                    // straight into a resting state; otherwise a move of more than 0.005 while
                    // idle is shown as the device moving on its own.
                    if (state == SOLNOTECMoveState.unknown && target == null) settle();
                    else if (Math.Abs(position - old) > 0.005 && isMoving == false) state = position > old ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
                    // Landing within 0.015 of the target ends the motion, for example 0.99 against
                    // a target of 1; any other report keeps the motion alive for another 4 s.
                    if (target != null && Math.Abs(position - target.Value) <= 0.015) settle();
                    else armMotionWindow(4);
                }
                else if (state == SOLNOTECMoveState.unknown && cur != null)
                {
                    // Without any position report, a control word sets a resting state only while
                    // the state is unknown, and only when it matches the current open or close
                    // word.
                    var word = ((string)cur).ToLowerInvariant();
                    if (word == openWord) { state = SOLNOTECMoveState.opened; position = 1; }
                    else if (word == closeWord) { state = SOLNOTECMoveState.closed; position = 0; }
                }
                // isOn means closed or closing.
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
            }
            onChanged?.Invoke(this);
        }

        /// <summary>Selects the Control wire words of this device's vocabulary. Anything not known
        /// restores the defaults.</summary>
        public void setWords(string kind)
        {
            onConsole?.Invoke("TuyaCover setWords(" + ID + ", " + kind);
            lock (sync)
            {
                // Both named kinds go through adoptWords, so the word families are defined in one
                // place.
                if (kind == "reversed")
                {
                    adoptWords("reversed");
                    return;
                }
                if (kind == "invert_open")
                {
                    adoptWords("invert_open");
                    return;
                }
                // Any other kind, null included, restores the default words.
                openWord = "opened"; closeWord = "closed"; stopWord = "fine";
            }
        }

        /// <summary>Moves the control datapoint; the next report re-establishes which sibling
        /// carries the position.</summary>
        public void setControlDp(int dp)
        {
            onConsole?.Invoke(string.Format("TuyaCover setControlDp({0}): {1}", ID, dp));
            lock (sync)
            {
                var newDp = dp > 0 ? dp : 1;
                // The same data point keeps what has already been learned.
                if (newDp == controlDp) return;
                controlDp = newDp;
                stateSeen = false;          // Different DP set: let the first state report establish the path
                lastDevicePosition = default;
            }
        }

        /// <summary>Invert the polarity locally (displayed position only), never a device write. When
        /// the cover is at rest the last known position is shown again under the new polarity.</summary>
        private void applyReverse(bool value)
        {
            onConsole?.Invoke(string.Format("TuyaCover setReverse({0}): {1}", ID, value));
            bool changed;
            lock (sync)
            {
                // Only a real change with a known device position and no motion redraws; during a
                // motion the next report applies the new polarity.
                changed = value != isReversed && lastDevicePosition != null && isMoving == false;
                isReversed = value;
                if (changed)
                {
                    // A device at 30 that becomes reversed is shown as 70 and settled from there.
                    position = positionScale.fromDevice(isReversed ? 100 - lastDevicePosition.Value : lastDevicePosition.Value);
                    settle();
                    isOn = state == SOLNOTECMoveState.closed;
                }
            }
            if (changed) onChanged?.Invoke(this);
        }

        /// <summary>Adopt the wire words of a device that names a different vocabulary.</summary>
        private void adoptWords(string word)
        {
            // Only the reversed and invert families switch words; opened, closed and fine leave
            // them as they are, so setWords is the only way back to the defaults.
            var s = word.ToLowerInvariant();
            if (s == "reversed" || s == "reversed_close")
            {
                openWord = "reversed"; closeWord = "reversed_close"; stopWord = "fine";
            }
            else if (s == "invert_open" || s == "invert_closed" || s == "invert_stop")
            {
                openWord = "invert_open"; closeWord = "invert_closed"; stopWord = "invert_stop";
            }
        }

        /// <summary>End a motion: derive the state from the position. Without position reports the
        /// commanded target is taken as reached, or the cover is reported stopped.</summary>
        private void settle()
        {
            onConsole?.Invoke(string.Format("TuyaCover SendPosition({0}): {1}", ID, position));
            motionTimer?.Dispose(); motionTimer = null;
            var commanded = target;
            target = default;
            // Without a position data point the target is taken as reached; a stop or timeout with
            // no target ends as stopped.
            if (hasPosition == false)
            {
                if (commanded != null) position = commanded.Value;
                else { state = SOLNOTECMoveState.stopped; isOn = false; return; }
            }
            // Within 0.005 of either end counts as opened or closed.
            if (position >= 1d - 0.005) state = SOLNOTECMoveState.opened;
            else if (position <= 0 + 0.005) state = SOLNOTECMoveState.closed;
            else state = SOLNOTECMoveState.stopped;
            isOn = state == SOLNOTECMoveState.closed;
        }

        /// <summary>Arm the motion window: when it runs out without a settling report, the motion
        /// is settled anyway. Every report re-arms it.</summary>
        private void armMotionWindow(double seconds)
        {
            onConsole?.Invoke(string.Format("TuyaCover ArmMotionWindow({0}): {1}", ID, seconds));
            motionTimer?.Dispose();
            // Fires once after the given seconds, and onMotionTimeout then settles under the lock.
            motionTimer = new SOLNOTECTimer(onMotionTimeout, seconds, false, false);
        }

        private static double? readNumber(JToken token)
        {
            if (token == null) return default;
            // Numbers, and numeric strings parsed with the invariant culture, are read; anything
            // else counts as absent.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return token.ToObject<double>();
            double d;
            if (token.Type == JTokenType.String && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return default;
        }

        public override string ToString() => string.Format("Cover(online={0}, {1}, {2}, pos={3}, hasPos={4}, reversed={5}, dp={6}", isAvailable, Name, state, position, hasPosition, reversed, controlDp);
        public override void setOpen()
        {
            onConsole?.Invoke("TuyaCover Open(" + ID);
            sendCommand(1, openWord);
        }
        public override void setClose()
        {
            onConsole?.Invoke("TuyaCover Close(" + ID);
            sendCommand(0, closeWord);
        }
        public override void setStop()
        {
            onConsole?.Invoke("TuyaCover Stop(" + ID);
            // Clearing the target makes the settle after the 4 s window derive the state from the
            // last position rather than a commanded one.
            if (send(new JObject { { controlDp.ToString(), stopWord } }) == false) return;
            lock (sync) { target = default; armMotionWindow(4); }
        }
        public override void setPosition(double value)
        {
            onConsole?.Invoke(string.Format("TuyaCover SetPosition({0}): {1}", ID, value));
            // Clamped to 0..1 and sent as a whole percent: 0.456 goes out as 46, or as 54 when
            // reversed.
            value = Math.Min(Math.Max(value, 0), 1);
            // Without a position data point the request falls back to open at 0.5 and above, and
            // close below.
            if (hasPosition == false) { if (value >= 0.5) setOpen(); else setClose(); return; }
            var p = (int)Math.Round(value * 100);
            if (send(new JObject { { positionDp.ToString(), isReversed ? 100 - p : p } }) == false) return;
            startMotion(value);
        }

        private void sendCommand(double value, string word)
        {
            if (send(new JObject { { controlDp.ToString(), word } }) == false) return;
            startMotion(value);
        }

        private void startMotion(double value)
        {
            lock (sync)
            {
                target = value;
                // The state is left unchanged when position is known and already within 0.005 of
                // the target; without a position, a target of 1 counts as opening and 0 as
                // closing.
                if (Math.Abs(position - value) > 0.005 || hasPosition == false) state = value > position || (hasPosition == false && value >= 1) ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
                // 120 s when positions report back, 20 s when the move can only be assumed; each
                // report replaces this with a 4 s window.
                armMotionWindow(hasPosition == true ? 120 : 20);
            }
            onChanged?.Invoke(this);
        }

        public void Dispose()
        {
            onConsole?.Invoke("TuyaCover Dispose(" + ID);
            lock (sync) { motionTimer?.Dispose(); motionTimer = null; }
        }

        private void onMotionTimeout()
        {
            lock (sync) settle();
            onChanged?.Invoke(this);
        }
    }
}
