/*
 * Reads the device list into TuyaDeviceInfo records and turns protocol messages into bytes and
 * back for versions 3.3, 3.4 and 3.5. A caller builds one TuyaProtocol per device from its local
 * key and version. When needsSession is true, the caller runs sessionStart and sessionAnswer
 * first. It then encodes outgoing commands and hands its growing receive buffer to decode, which
 * yields TuyaMessage objects. The negotiated session key is state shared by encode and decode;
 * reset or a new sessionStart drops it, and messages then fall back to the local key.
 * decodeBroadcast is static and reads discovery packets apart from any session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	// The facts needed to talk to one device: its id, the 16-character local
	// key, an optional address and port, the protocol version, the control
	// data point, the state words and its name.
	public class TuyaDeviceInfo
	{
		private int											_port										= 0;
		private string										_id											= string.Empty;
		private string										_localKey									= string.Empty;
		private string										_address									= string.Empty;
		private string										_version									= string.Empty;
		/// <summary>
		/// Starts at 1 so a line without a DPS word still names a control data point.
		/// </summary>
		private int											_controlDp									= 1;
		private string										_words										= string.Empty;
		private string										_name										= string.Empty;

		public TuyaDeviceInfo()
		{
		}
		public string id
		{
			get { return _id; }
			set { _id = value; }
		}
		public string localKey
		{
			get { return _localKey; }
			set { _localKey = value; }
		}

		// Empty when no address was given on the device line.
		public string address
		{
			get { return _address; }
			set { _address = value; }
		}

		// Zero when no port was given with the address.
		public int port
		{
			get { return _port; }
			set { _port = value; }
		}

		// The protocol version as written by the user, for example 3.4.
		public string version
		{
			get { return _version; }
			set { _version = value; }
		}

		// The device's control data point, 1 unless the device line says otherwise.
		public int controlDp
		{
			get { return _controlDp; }
			set { _controlDp = value; }
		}

		// The words used for state names on the device joins, lower-cased.
		// It is empty when not set.
		public string words
		{
			get { return _words; }
			set { _words = value; }
		}

		// The device's own name, the rest of its line.
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		public override string ToString()
		{
			// An empty version prints as 3.3, the version TuyaProtocol falls back to for anything
			// it does not recognise.
			return string.Format("{0} at {1} (version {2}, control DP {3}) {4}",
				id, address, version.Length > 0 ? version : "3.3", controlDp, name);
		}

		// Reads the device list setting. Each device starts with its id, which
		// may be followed by an equals sign or a colon, then the 16-character
		// local key. The words after the key may give a protocol version, an
		// IPv4 address with an optional port, DPS and a number for the control
		// data point, or the state words; the first other word starts the name,
		// which runs to a semicolon or the end of the line.
		//
		// Returning the problems as well as the devices means a mistyped line
		// is isolated rather than stopping every other device.
		public static List<TuyaDeviceInfo> parse(string text, List<string> errors = null)
		{
			var devices = new List<TuyaDeviceInfo>();
			// A null setting reads as empty and yields an empty list with no errors.
			text = text ?? "";
			var i = 0;

			while (i < text.Length)
			{
				// Whitespace, semicolons and commas between devices are skipped, so devices may
				// sit on separate lines or share one line, split by semicolons.
				while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ';' || text[i] == ','))
					i = i + 1;
				if (i >= text.Length) break;

				var start = i;
				// The id is the run of letters and digits. Any other character ends it, and if
				// that character comes first the id is empty and the device is reported below.
				while (i < text.Length && char.IsLetterOrDigit(text[i]))
					i = i + 1;
				var id = text.Substring(start, i - start);

				// A separator straight after the id, or one after spaces that is
				// itself followed by a space.
				if (i < text.Length && "=:".IndexOf(text[i]) >= 0) i = i + 1;
				else
				{
					while (i < text.Length && text[i] == ' ') i = i + 1;
					// After spaces, a separator is taken only when a space follows it. So 'id :
					// key' works, but in 'id :key' the colon is kept as the key's first character.
					if (i + 1 < text.Length && "=:".IndexOf(text[i]) >= 0 && text[i + 1] == ' ') i = i + 1;
				}
				while (i < text.Length && text[i] == ' ') i = i + 1;

				// The line end is searched from the key's start so the check below can tell
				// whether all sixteen key characters lie on this line.
				var lineEnd = text.IndexOfAny(new char[] { '\r', '\n' }, i);

				// A device is rejected when its id is empty, when the text ends before sixteen key
				// characters, or when the line breaks inside them.
				if (id.Length == 0 || i + 16 > text.Length || (lineEnd >= 0 && lineEnd < i + 16))
				{
					var stop = lineEnd >= 0 ? lineEnd : text.Length;
					errors?.Add("Could not read a device from '" + text.Substring(start, Math.Max(stop - start, 0)).Trim() + "'");
					// Jumping to the line end drops the rest of the bad line; taking at least
					// start + 1 guarantees the loop always moves forward.
					i = Math.Max(stop, start + 1);
					continue;
				}

				// Network settings can end at a semicolon, but binary local keys can
				// contain byte 0x3b. The 16-byte key is taken whole and must not be
				// re-split as if it were settings text.
				var end = text.IndexOfAny(new char[] { ';', '\r', '\n' }, i + 16);
				if (end < 0) end = text.Length;

				// The key is exactly sixteen characters of any kind, spaces and semicolons
				// included.
				var device = new TuyaDeviceInfo { id = id, localKey = text.Substring(i, 16) };
				var words = new List<string>();

				// Settings words run from after the key to the first semicolon or line break and
				// split on spaces, commas and tabs. Example: 'abc: 0123456789abcdef 3.4
				// <IPv4>:<port> DPS20 Hall lamp' gives version 3.4, the address and port, control
				// data point 20 and the name 'Hall lamp'.
				foreach (var word in text.Substring(i + 16, end - i - 16).Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				{
					var parts = word.Split(':');
					// Once a name word has been seen, every later word joins the name, even one
					// that looks like a version or an address.
					if (words.Count > 0) { words.Add(word); continue; }
					if (TuyaProtocol.isVersion(word)) { device.version = word; continue; }
					int port, dp;
					System.Net.IPAddress ip;
					// Requiring exactly three dots keeps short numeric words, which
					// IPAddress.TryParse also accepts, from being read as an address.
					if (parts[0].Count(c => c == '.') == 3 && System.Net.IPAddress.TryParse(parts[0], out ip))
					{
						// The port must be 1 to 65535. An address with a bad port or more than one
						// colon is not taken and falls through to the later checks.
						if (parts.Length == 1 || (parts.Length == 2 && int.TryParse(parts[1], out port) && port > 0 && port < 65536))
						{
							device.address = parts[0];
							if (parts.Length == 2) device.port = int.Parse(parts[1]);
							continue;
						}
					}
					// DPS followed by a positive number, in any case, sets the data point: DPS20
					// gives 20. DPS0 or DPSx falls through.
					if (word.StartsWith("DPS", StringComparison.OrdinalIgnoreCase) && int.TryParse(word.Substring(3), out dp) && dp > 0)
						{ device.controlDp = dp; continue; }
					// Words=<kind> or Type=<kind> sets the state words; the bare words join the name.
					if (word.StartsWith("Words=", StringComparison.OrdinalIgnoreCase) || word.StartsWith("Type="))
						{ device.words = word.Substring(word.IndexOf('=') + 1).ToLowerInvariant(); continue; }
					words.Add(word); // A genuine part of the device's own name.
				}
				device.name = string.Join(" ", words);

				// When an id repeats, the first device is kept and the later one is only reported.
				if (devices.Any(d => d.id == id))
					errors?.Add(id + ": Duplicate ID");
				else
					devices.Add(device);

				// i now points at the semicolon or line break, which the skip at the top of the
				// loop passes over.
				i = end;
			}
			return devices;
		}
	}

	// One message of the device protocol, as sent or as decoded.
	public class TuyaMessage
	{
		/// <summary>
		/// Command numbers carried in the frame header; 3, 4 and 5 are the three handshake steps
		/// used by sessionStart and sessionAnswer.
		/// </summary>
		public const int cSessionStart   = 3;
		public const int cSessionReply   = 4;
		public const int cSessionFinish  = 5;
		public const int cControl        = 7;
		public const int cStatus         = 8;
		public const int cHeartbeat      = 9;
		public const int cQuery          = 10;
		public const int cControlNew     = 13;
		public const int cQueryNew       = 16;
		public const int cUpdateDps      = 18;
		public const int cLanExtStream   = 64;

		private uint										_seq										= 0;
		private int											_command									= 0;
		/// <summary>
		/// Only filled on decode, from a leading word below 256; zero otherwise.
		/// </summary>
		private int											_returnCode									= 0;
		private byte[]										_payload									= new byte[0];
		/// <summary>
		/// Marks a 3.3 payload that could not be decrypted or is not plain JSON; payload then holds
		/// the raw bytes.
		/// </summary>
		private bool										_undecoded									= false;
		
		public TuyaMessage()
		{
		}
		
		public uint seq
		{
			get { return _seq; }
			set { _seq = value; }
		}
			
		public int command
		{
			get { return _command; }
			set { _command = value; }
		}

		public int returnCode 
		{ 
			get { return _returnCode; }
			set { _returnCode = value; }
		}

		public byte[] payload
		{
			get { return _payload; }
			set { _payload = value; }
		}

		public bool undecoded
		{
			get { return _undecoded; }
			set { _undecoded = value; }
		}

		public string text
		{
			get { return Encoding.UTF8.GetString(payload ?? new byte[0]); }
		}
	}

	// The local device protocol. 3.3 frames carry a CRC32 and AES-ECB
	// payloads; 3.4 frames are sealed with AES-ECB and authenticated with an
	// HMAC-SHA256; 3.5 frames are sealed with AES-GCM. 3.4 and 3.5 agree a
	// session key with the device in a three-way handshake.
	public class TuyaProtocol 
	{
		public static readonly string[] versions = { "3.3", "3.4", "3.5" };

		public const string cV33 = "3.3";
		public const string cV34 = "3.4";
		public const string cV35 = "3.5";

		/// <summary>
		/// The UTF-8 bytes of the key string. keyIsValid is false when these are not sixteen bytes,
		/// which a non-ASCII character also causes.
		/// </summary>
		private readonly byte[] 							localKey;

		// The negotiated session key, agreed with the device at connection time.
		// Until it exists packages are encrypted with the local key itself.
		private byte[] 										sessionKey									= null;
		/// <summary>
		/// The sixteen random bytes of the last sessionStart, which sessionAnswer needs to check
		/// the reply; null before the first start and after reset.
		/// </summary>
		private byte[] 										clientNonce									= null;

		// Diagnostic messages about the session.
		public Action<string> onConsole;

		private string										_version;

		public TuyaProtocol(string localKey, string version)
		{
			this.localKey = Encoding.UTF8.GetBytes(localKey ?? "");
			// An unknown or null version becomes 3.3, so needsSession is then false.
			this.version = isVersion(version) ? version : cV33;
		}

		// The key of the discovery broadcasts (placeholder).
		private readonly static byte[] broadcastKey = new byte[16];
		// Commands sent without the version prefix.
		private readonly static HashSet<int> noPrefix = new HashSet<int> { TuyaMessage.cQuery, TuyaMessage.cQueryNew, TuyaMessage.cUpdateDps, TuyaMessage.cHeartbeat, TuyaMessage.cSessionStart, TuyaMessage.cSessionReply, TuyaMessage.cSessionFinish, TuyaMessage.cLanExtStream };

		public string version 
		{ 
			get { return _version; }
			private set { _version = value; }
		}
		
		public bool needsSession
		{
			get { return version != cV33; }
		}

		public bool hasSession
		{
			// Always true for 3.3. For 3.4 and 3.5 it is true only after sessionAnswer has
			// accepted a reply.
			get { return !needsSession || sessionKey != null; }
		}

		public static bool isVersion(string v)
		{
			return v == cV33 || v == cV34 || v == cV35;
		}
		public bool keyIsValid
		{ 
			get { return localKey.Length == 16; } 
		}

		public void reset()
		{
			// After reset, 3.4 and 3.5 messages use the local key again until a new handshake
			// completes.
			onConsole?.Invoke("Protocol is " + version);
			sessionKey        = null;
			clientNonce       = null;
		}

		// Encodes one complete message, ready to transmit.
		public byte[] encode(int command, uint seq, string json)
		{
			return encode(command, seq, Encoding.UTF8.GetBytes(json ?? ""));
		}
		public byte[] encode(int command, uint seq, byte[] payload)
		{
			// A null payload encodes as empty. The default branch serves only 3.3, as the
			// constructor stores nothing but known versions.
			payload = payload ?? new byte[0];

			switch (version)
			{
				case cV35: return encodeV35(command, seq, payload);
				case cV34: return encodeV34(command, seq, payload);
				default:   return encodeV33(command, seq, payload);
			}
		}

		private byte[] encodeV33(int com, uint num, byte[] data)
		{
			// Every command outside the no-prefix set carries the 3.3 prefix. A
			// non-empty payload is encrypted with the local key.
			var body = new List<byte>();
			if (!noPrefix.Contains(com)) 
				body.AddRange(prefix(cV33));
			
			// An empty payload adds no cipher block, so a heartbeat is header, checksum and footer
			// only: length field 8, 24 bytes in all.
			if (data.Length != 0) 
				body.AddRange(encrypt(localKey, data, true));

			// The length field counts the body plus the four-byte checksum and the four-byte
			// footer, not the sixteen header bytes.
			var message = frame(num, com, body.Count + 8);
			message.AddRange(body);
			message.AddRange(be(crc32(message.ToArray(), 0, message.Count))); // Checksum of all above
			message.AddRange(be(0x0000AA55));                          // Ending full stop
			return message.ToArray();
		}

		private byte[] encodeV34(int com, uint num, byte[] data)
		{
			// The package is padded, sealed with the key in use and authenticated
			// with an HMAC-SHA256 over the whole package, prefix first. The session
			// messages always use the local key.
			var body = new List<byte>();
			if (!noPrefix.Contains(com)) body.AddRange(prefix(cV34));
			body.AddRange(data);

			var key     = keyFor(com);
			// PKCS7 padding rounds up to whole blocks: a 15-byte prefix and a 20-byte payload make
			// 35 bytes, sealed to 48.
			var cipher  = encrypt(key, body.ToArray(), true);
			// The length field counts the cipher, the 32-byte HMAC and the 4-byte footer.
			var message = frame(num, com, cipher.Length + 32 + 4);
			message.AddRange(cipher);
			// The HMAC covers the header and cipher built so far, so it must come before the
			// footer is appended. decodeType34 checks the same range.
			using (var hmac = new System.Security.Cryptography.HMACSHA256(key)) message.AddRange(hmac.ComputeHash(message.ToArray()));
			message.AddRange(be(0x0000AA55));
			return message.ToArray();
		}

		private byte[] encodeV35(int com, uint num, byte[] data)
		{
			// The package is sealed with AES-GCM under a random twelve-byte
			// nonce, and the message number, command and length are carried as
			// associated data. There is no separate sixteen byte padding, as the
			// padding is a wrinkle of the ECB mode that AES-GCM does not use.
			var body = new List<byte>();
			if (!noPrefix.Contains(com)) body.AddRange(prefix(cV35));
			body.AddRange(data);

			var nonce      = new byte[12];
			// A fresh random nonce for each message; decodeType35 reads it back from right after
			// the fourteen header bytes.
			using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(nonce);

			// The fourteen bytes are two zeros, message number, command and a length counting the
			// 12-byte nonce, the body and sixteen further bytes. The same bytes go out as the
			// frame header, and decodeType35 passes the received copy back as associated data.
			var aad = new List<byte>{ 0, 0 };
			aad.AddRange(be(num));
			aad.AddRange(be((uint)com));
			aad.AddRange(be((uint)(12 + body.Count + 16)));

			var cipher  = SOLNOTECAesGcm.encrypt(keyFor(com), nonce, body.ToArray(), aad.ToArray());
			var message = new List<byte>();
			// The 3.5 frame opens and closes with markers of its own; decode tells the layouts
			// apart by the opening one.
			message.AddRange(be(0x00006699));
			message.AddRange(aad);
			message.AddRange(nonce);
			message.AddRange(cipher);
			message.AddRange(be(0x00009966));
			return message.ToArray();
		}

		private static List<byte> frame(uint seq, int command, int length)
		{
			return new List<byte>{ 0x00, 0x00, 0x55, 0xAA } // Header
				.Concat(be(seq)) // Sequence 
				.Concat(be((uint)command)) // Command
				.Concat(be((uint)length)).ToList(); // Total frame length
		}
		// The version prefix is the version as readable text followed by
		// twelve NULs, fifteen bytes in all.
		private static byte[] prefix(string v)
		{
			var b = new byte[15];
			// Only three characters are written, so the version must be three characters long; the
			// other twelve bytes stay zero.
			Encoding.ASCII.GetBytes(v, 0, 3, b, 0);
			return b;
		}

		// The key for a message: the session key once agreed, but the local key
		// for the session messages (three, four and five) in all cases.
		private byte[] keyFor(int command)
		{
			// While sessionKey is null, every message uses the local key.
			return command == TuyaMessage.cSessionStart || command == TuyaMessage.cSessionReply || command == TuyaMessage.cSessionFinish || sessionKey == null ? localKey : sessionKey;
		}

		// Step one of the session key negotiation: send a fresh client nonce.
		public byte[] sessionStart(uint seq)
		{
			onConsole?.Invoke("Throwing the session to start, protocol " + version);
			sessionKey                 = null;
			// A new start drops any earlier session key, so until sessionAnswer succeeds every
			// message goes out under the local key.
			clientNonce = new byte[16];
			using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(clientNonce);
			return encode(TuyaMessage.cSessionStart, seq, clientNonce);
		}

		// Step two: check the device's proof of the client nonce, derive the
		// session key from both nonces and return the finishing message, or
		// null when the reply does not check out.
		public byte[] sessionAnswer(TuyaMessage reply, uint seq)
		{
			onConsole?.Invoke(string.Format("Answer to the session {0} length {1}", version, reply?.payload?.Length));
			var p = reply?.payload;
			// The reply must hold a 16-byte device nonce and a 32-byte proof, and sessionStart
			// must have run; otherwise the result is null.
			if (p == null || p.Length < 48 || clientNonce == null) return null;

			var deviceNonce = p.Take(16).ToArray();
			var deviceProof = p.Skip(16).Take(32).ToArray();

			using (var hmac = new System.Security.Cryptography.HMACSHA256(localKey))
			{
				// The device proves it holds the local key by returning the HMAC-SHA256 of the
				// client nonce. On a mismatch sessionKey stays null.
				if (!hmac.ComputeHash(clientNonce).SequenceEqual(deviceProof)) return null;

				// Built before sessionKey is set, though command 5 uses the local key either way.
				var clientProof = encode(TuyaMessage.cSessionFinish, seq, hmac.ComputeHash(deviceNonce));

				// The session key is the client nonce XORed with the device nonce, then encrypted with the local key.
				var key = new byte[16];
				for (var b = 0; b < 16; b++) key[b] = (byte)(clientNonce[b] ^ deviceNonce[b]);

				// 3.5 derives the key with AES-GCM, using the first twelve client nonce bytes as
				// nonce and keeping sixteen bytes of the result. 3.4 encrypts the XOR with
				// unpadded AES-ECB.
				sessionKey = version == cV35
					? SOLNOTECAesGcm.encrypt(localKey, clientNonce.Take(12).ToArray(), key, null).Take(16).ToArray()
					: encrypt(localKey, key);

				return clientProof;
			}
		}
		// Feeds raw receipts from the TCP stream and returns decoded messages.
		// Incomplete frames stay in the buffer for the next call; a frame with an
		// impossible length clears the buffer, and bytes before the next frame
		// marker are discarded.
		public List<TuyaMessage> decode(List<byte> rx)
		{
			// rx belongs to the caller, who appends received bytes. decode removes what it
			// consumes and leaves a partial frame in place.
			var packages = new List<TuyaMessage>();

			while (rx.Count >= 16)
			{
				// Copied afresh on each pass, because rx shrinks as frames are removed.
				var b     = rx.ToArray();
				var start = read32(b, 0);

				if (start == 0x000055AA)
				{
					var length = (int)read32(b, 12); // The remainder, not including the header.
					// A length under 8 cannot hold checksum and footer, and one over 65536 counts
					// as corrupt. Clearing also drops any partly received data.
					if (length < 8 || length > 65536) { rx.Clear(); break; }
					if (b.Length < 16 + length) break;

					var message = rx.GetRange(0, 16 + length).ToArray();
					rx.RemoveRange(0, 16 + length); // Remove processed packages

					// A 55AA frame goes to the 3.4 decoder only when this session is 3.4; any
					// other version reads it as 3.3. Frames that fail their checks are dropped.
					var package = version == cV34 ? decodeType34(message, length) : decodeType33(message, length);
					if (package != null) packages.Add(package);
				}
				else if (start == 0x00006699)
				{
					// The 3.5 length sits at offset 14, after the marker, two zero bytes, message
					// number and command, so 18 bytes are needed to read it.
					if (b.Length < 18) break;
					var length = (int)read32(b, 14); // Nonce, data and tag
					if (length < 28 || length > 65536) { rx.Clear(); break; }
					// The whole frame is 18 header bytes, then length bytes of nonce, cipher and
					// tag, then a 4-byte closing marker. A length of 60 needs 82 bytes.
					if (b.Length < 18 + length + 4) break;

					var frame = rx.GetRange(0, 18 + length + 4).ToArray();
					rx.RemoveRange(0, 18 + length + 4);

					var package = decodeType35(frame, length);
					if (package != null) packages.Add(package);
				}
				else
				{
					// Out of sync: skip forward to the next frame marker and
					// discard what lies before it.
					var marker = findMarker(b);

					// A result of -1 means no marker anywhere, so everything buffered is dropped.
					if (marker <= 0) { rx.Clear(); break; }
					rx.RemoveRange(0, marker);
				}
			}
			return packages;
		}

		// A 3.3 frame whose checksum fails is thrown away silently.
		private TuyaMessage decodeType33(byte[] packet, int length)
		{
			var message = new TuyaMessage { seq = read32(packet, 4), command = (int)read32(packet, 8) };

			var at    = 16;
			// The checksum sits eight bytes before the frame end, ahead of the footer, and covers
			// everything from the header up to itself.
			var crcAt = 16 + length - 8;
			if (crcAt < 16) return null; // Frame too small
			if (crc32(packet, 0, crcAt) != read32(packet, crcAt)) return null;

			// Replies from the device start with a return code.
			if (crcAt - at >= 4 && read32(packet, at) >> 8 == 0) { message.returnCode = (int)read32(packet, at); at = at + 4; }

			// The 3.3 prefix is skipped when present.
			if (crcAt - at >= 15 && Encoding.ASCII.GetString(packet, at, 3) == cV33) at += 15;

			var len = crcAt - at;
			if (len <= 0) return message; // Empty payload

			var payload    = new byte[len];
			Buffer.BlockCopy(packet, at, payload, 0, len);
			message.payload = payload;

			// Only a multiple of sixteen can be ECB cipher; a wrong key or bad padding throws and
			// leaves the raw bytes flagged undecoded. Other lengths count as decoded only when
			// they start with '{'.
			if (len % 16 == 0)
			{
				try
				{ message.payload = encrypt(localKey, payload, false); }
				catch { message.undecoded = true; }
			}
			else
			{ message.undecoded = !(payload[0] == '{'); }

			return message;
		}

		// A 3.4 frame is authenticated with an HMAC-SHA256 under the key in use.
		private TuyaMessage decodeType34(byte[] packet, int length)
		{
			var message = new TuyaMessage { seq = read32(packet, 4), command = (int)read32(packet, 8) };
			// The MAC is the 32 bytes before the 4-byte footer. The length counts cipher, MAC and
			// footer, plus a return code if present.
			var macAt = 16 + length - 36;
			if (macAt < 16) return null;

			// Chosen by command as in encodeV34, so handshake replies are checked with the local
			// key.
			var key = keyFor(message.command);
			using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
			{
				var mac = hmac.ComputeHash(packet, 0, macAt);
				for (var b = 0; b < 32; b++)
					if (mac[b] != packet[macAt + b]) return null; // Payloads that fail authentication will not be accepted.
			}

			var at = 16;
			// A return code makes the length four more than a multiple of sixteen.
			if ((macAt - at) % 16 == 4) { message.returnCode = (int)read32(packet, at); at = at + 4; }
			// Example: length 72 gives macAt 52, so 36 bytes follow the header: a return code and
			// 32 bytes of cipher.
			var size  = macAt - at;
			if (size <= 0) return message;

			// Unlike 3.3, a payload that fails to decrypt drops the whole frame.
			byte[] payload;
			try
			{ payload = encrypt(key, packet.Skip(at).Take(size).ToArray(), false); }
			catch { return null; }

			// In 3.4 the prefix is inside the cipher, so it can be dropped only after decryption.
			var skip = payload.Length >= 15 && Encoding.ASCII.GetString(payload, 0, 3) == cV34 ? 15 : 0;
			message.payload = payload.Skip(skip).ToArray();
			return message;
		}

		// A 3.5 frame is sealed with AES-GCM; the header is the associated data.
		private TuyaMessage decodeType35(byte[] packet, int length)
		{
			// Offsets are two later than in the older frames, because two zero bytes follow the
			// 3.5 marker.
			var message = new TuyaMessage { seq = read32(packet, 6), command = (int)read32(packet, 10) };

			// The fourteen bytes after the marker are the associated data. The nonce follows at
			// 18, and cipher with tag from 30.
			var header = new byte[14]; Buffer.BlockCopy(packet, 4, header, 0, 14);
			var nonce  = new byte[12]; Buffer.BlockCopy(packet, 18, nonce, 0, 12);
			var data   = new byte[length - 12]; Buffer.BlockCopy(packet, 30, data, 0, data.Length);

			var plain = SOLNOTECAesGcm.decrypt(keyFor(message.command), nonce, data, header);
			// A frame that fails AES-GCM decryption gives null and is dropped.
			if (plain == null) return null;

			var at = 0;
			// A session reply carries a 16-byte nonce and a 32-byte proof. Requiring 52 bytes
			// before taking a return code stops a device nonce that begins with three zero bytes
			// from being read as one.
			if (plain.Length >= 4 && read32(plain, 0) >> 8 == 0 && (message.command != TuyaMessage.cSessionReply || plain.Length >= 52))
				{ message.returnCode = (int)read32(plain, 0); at = 4; }

			if (plain.Length - at >= 15 && Encoding.ASCII.GetString(plain, at, 3) == cV35) at += 15;
			message.payload = plain.Skip(at).ToArray();

			return message;
		}

		// Decodes a device's discovery broadcast to its JSON text, or null.
		public static string decodeBroadcast(byte[] b)
		{
			try
			{
				// Input shorter than 28 bytes, or any exception, yields null.
				if (b == null || b.Length < 28) return null;

				var h = read32(b, 0);
				string text;
				// Read as in decodeType35, but under broadcastKey.
				if (h == 0x00006699)
				{
					var length = (int)read32(b, 14);
					if (length < 28 || b.Length < 18 + length) return null;
					var header = b.Skip(4).Take(14).ToArray();
					var nonce  = b.Skip(18).Take(12).ToArray();
					var data   = b.Skip(30).Take(length - 12).ToArray();
					var plain  = SOLNOTECAesGcm.decrypt(broadcastKey, nonce, data, header);
					if (plain == null) return null;
					text = Encoding.UTF8.GetString(plain);
				}
				else if (h == 0x000055AA)
				{
					// Skips the first 20 bytes and the last 8, which in this frame layout are
					// checksum and footer.
					var data = b.Skip(20).Take(b.Length - 28).ToArray();
					try { text = Encoding.UTF8.GetString(encrypt(broadcastKey, data, false)); }
					catch { text = Encoding.UTF8.GetString(data); } // Plain text otherwise
				}
				else { return null; }

				// Anything around the outermost braces is cut away; text without a pair of braces
				// gives null.
				var start = text.IndexOf('{');
				var end   = text.LastIndexOf('}');
				return start < 0 || end < start ? null : text.Substring(start, end - start + 1);
			}
			catch { return null; }
		}

		// Most Tuya traffic is AES in ECB mode with PKCS7 padding.
		private static byte[] encrypt(byte[] key, byte[] data, bool encrypting)
		{
			using (var a = System.Security.Cryptography.Aes.Create())
			{
				a.Mode    = System.Security.Cryptography.CipherMode.ECB;
				a.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
				a.Key     = key;
				using (var t = encrypting ? a.CreateEncryptor() : a.CreateDecryptor()) return t.TransformFinalBlock(data, 0, data.Length);
			}
		}

		// The session key handshake does not use padding at all, as it's a multiple of sixteen by definition.
		private static byte[] encrypt(byte[] key, byte[] data)
		{
			using (var a = System.Security.Cryptography.Aes.Create())
			{
				a.Mode    = System.Security.Cryptography.CipherMode.ECB;
				a.Padding = System.Security.Cryptography.PaddingMode.None;
				a.Key     = key;
				using (var t = a.CreateEncryptor()) return t.TransformFinalBlock(data, 0, data.Length);
			}
		}

		private static int findMarker(byte[] b)
		{
			// Starts at offset 1 because offset 0 has already failed, so 0 is never returned and
			// decode treats anything not positive as no marker.
			for (var i = 1; i + 4 <= b.Length; i++)
			{
				var marker = read32(b, i);
				if (marker == 0x000055AAu || marker == 0x00006699u) return i; // 0x00006699 marks 3.5 frames
			}
			return -1;
		}

		public static uint read32(byte[] b, int at)
		{
			// Big-endian, first byte most significant; four bytes must remain from at.
			return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
		}

		public static byte[] be(uint v)
		{ 
			// be(0x0000AA55) gives 00 00 AA 55, the inverse of read32.
			return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; 
		}

		private static uint[] crcTable;

		// The standard CRC-32, table built on first use.
		public static uint crc32(byte[] b, int offset, int length)
		{
			if (crcTable == null)
			{
				var t = new uint[256];
				for (var n = 0u; n < 256u; n++)
				{
					var c = n;
					// Reflected polynomial, one bit per step, eight steps per table entry.
					for (var i = 0; i < 8; i++) c = (c & 1u) != 0u ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					t[n] = c;
				}
				crcTable = t;
			}

			// Starting value and final XOR are all ones; each byte updates the register through
			// one table lookup.
			var result = 0xFFFFFFFFu;
			for (var i = offset; i < offset + length; i++)
				result = crcTable[(result ^ b[i]) & 0xFF] ^ (result >> 8);
			return result ^ 0xFFFFFFFFu;
		}
	}
}
