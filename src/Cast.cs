/*
 * Finds Cast devices by sending an mDNS PTR query about every three seconds on a background thread
 * and parsing the answers into a device table, then opens a TLS session to a chosen device on a
 * thread of its own. The session thread connects, launches the receiver app and loops reading
 * length-prefixed protobuf frames, passing each to Handle. Handle answers pings, learns the app's
 * transport id from receiver status and tracks the player from media status. A one-second timer
 * sends heartbeats and status polls. Every write goes through Send under the shared lock, and Drop
 * resets all connection state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObnoRix {
	// Google Cast sender. Finds Chromecasts by mDNS and drives the Default Media
	// Receiver over Cast v2: TLS, each CastMessage a protobuf behind a 4-byte
	// big-endian length, written and read by hand.
	internal sealed class Cast {
		const string NsConn = "urn:x-cast:com.google.cast.tp.connection", NsBeat = "urn:x-cast:com.google.cast.tp.heartbeat",
			NsRecv = "urn:x-cast:com.google.cast.receiver", NsMedia = "urn:x-cast:com.google.cast.media", App = "CC1AD845";
		/// <summary>
		/// Id and Name come from the TXT id= and fn= strings; Ep starts at port 8009 and the
		/// sender's address, and SRV and A records overwrite those.
		/// </summary>
		internal sealed class Dev { public string Id, Name; public IPEndPoint Ep; }
		/// <summary>
		/// Guards devs, udp, tcp, ssl and beat, and serialises writes to the TLS stream.
		/// </summary>
		readonly object lk = new object();
		readonly Dictionary<string, Dev> devs = new Dictionary<string, Dev>();
		readonly SubServer subs = new SubServer();
		UdpClient udp;
		TcpClient tcp;
		SslStream ssl;
		Timer beat;
		/// <summary>
		/// Transport id of the launched app and the destination of every media message; null until
		/// a RECEIVER_STATUS names it.
		/// </summary>
		volatile string transport;
		/// <summary>
		/// mediaSessionId from the last MEDIA_STATUS, or 0 when there is no media session.
		/// </summary>
		long session;
		/// <summary>
		/// req numbers outgoing requests; ticks counts timer ticks so that every fifth one sends a
		/// PING.
		/// </summary>
		int req, ticks;
		Action<string, double, string, object> reload; // the last Load, again with other subtitles
		public volatile bool Connected;
		public volatile string DeviceName = "", State = "NONE";
		public double TimeMs, DurationMs, Volume;

		// ---- discovery ----
		public void Scan(bool on) {
			// Closing the socket makes the blocked Receive in Listen throw, and because udp no
			// longer equals its client, that thread returns.
			lock (lk) {
				if (!on) { udp?.Close(); udp = null; return; }
				if (udp != null) return;
				// Port 0 takes any free port. Each listener keeps its own client u, so a later
				// Scan(true) starts a new thread without reusing the old one.
				UdpClient u = udp = new UdpClient(0);
				new Thread(() => Listen(u)) { IsBackground = true, Name = "cast-mdns" }.Start();
			}
		}

		void Listen(UdpClient u) {
			IPEndPoint group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
			MemoryStream q = new MemoryStream();
			q.Write(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12); // one question
			foreach (string l in "_googlecast._tcp.local".Split('.')) { q.WriteByte((byte)l.Length); q.Write(Encoding.ASCII.GetBytes(l), 0, l.Length); }
			q.Write(new byte[] { 0, 0, 12, 0, 1 }, 0, 5); // PTR, IN
			// The one-second receive timeout lets the loop send the next query on time even when
			// no answers arrive.
			u.Client.ReceiveTimeout = 1000;
			DateTime next = DateTime.MinValue;
			try {
				for (;;) {
					if (DateTime.UtcNow >= next) { u.Send(q.ToArray(), (int)q.Length, group); next = DateTime.UtcNow.AddSeconds(3); }
					IPEndPoint from = null;
					byte[] p;
					// A timeout raises SocketException: keep going while this client is still the
					// current one, and stop once Scan(false) has replaced or cleared it.
					try { p = u.Receive(ref from); } catch (SocketException) { if (udp != u) return; continue; }
					Dev d = Parse(p, from.Address);
					// Keyed by device id, so a later answer from the same device replaces the
					// earlier entry.
					if (d != null) lock (lk) devs[d.Id] = d;
				}
			} catch { } // closed by Scan(false)
		}

		// A device from one mDNS answer: SRV gives the port, A the address, TXT id= and fn=.
		internal static Dev Parse(byte[] p, IPAddress from) {
			try {
				// Bytes 4–5 hold the question count and bytes 6–11 the answer, authority and
				// additional counts, which are summed so that every record section is walked the
				// same way.
				int i = 12, rr = (p[6] << 8 | p[7]) + (p[8] << 8 | p[9]) + (p[10] << 8 | p[11]);
				// Each question is a name followed by four bytes of type and class, which are
				// skipped.
				for (int q = p[4] << 8 | p[5]; q > 0; q--) { Name(p, ref i); i += 4; }
				Dev d = new Dev { Ep = new IPEndPoint(from, 8009) };
				bool cast = false;
				for (; rr > 0; rr--) {
					string name = Name(p, ref i);
					// After the name come type (2), class (2), TTL (4) and then the rdata length
					// at offsets 8–9, so i += 10 lands on the rdata. In SRV rdata the port follows
					// priority and weight at offset 4, and TXT rdata is a run of length-prefixed
					// strings.
					int type = p[i] << 8 | p[i + 1], len = p[i + 8] << 8 | p[i + 9];
					i += 10;
					if (type == 12 && name == "_googlecast._tcp.local") cast = true;
					else if (type == 33) d.Ep.Port = p[i + 4] << 8 | p[i + 5];
					else if (type == 1 && len == 4) d.Ep.Address = new IPAddress(new[] { p[i], p[i + 1], p[i + 2], p[i + 3] });
					else if (type == 16)
						for (int t = i; t < i + len; t += 1 + p[t]) {
							string s = Encoding.UTF8.GetString(p, t + 1, p[t]);
							if (s.StartsWith("id=")) d.Id = s.Substring(3);
							else if (s.StartsWith("fn=")) d.Name = s.Substring(3);
						}
					i += len;
				}
				// Needs the PTR for the cast service and a non-empty id. A truncated packet
				// indexes past the end and returns null through the catch.
				return cast && !string.IsNullOrEmpty(d.Id) ? d : null;
			} catch { return null; }
		}

		/// <summary>
		/// Reads a DNS name that may use compression pointers. i moves past the name as stored at
		/// i: one byte past the zero terminator, or two bytes past the first pointer, never past
		/// the bytes that were jumped to. For example, "local" followed by 0xC0 0x0C appends
		/// "local", jumps to offset 12 and sets i just after the pointer. The 64-hop cap turns a
		/// pointer loop into an exception.
		/// </summary>
		static string Name(byte[] p, ref int i) {
			StringBuilder sb = new StringBuilder();
			int j = i;
			bool jumped = false;
			for (int hops = 0; hops < 64; hops++) {
				int l = p[j];
				if (l == 0) { if (!jumped) i = j + 1; return sb.ToString(); }
				if (l >= 0xC0) { if (!jumped) i = j + 2; jumped = true; j = (l & 0x3F) << 8 | p[j + 1]; continue; }
				sb.Append(sb.Length > 0 ? "." : "").Append(Encoding.UTF8.GetString(p, j + 1, l));
				j += l + 1;
			}
			throw new InvalidDataException("name");
		}

		public string DevicesJson() {
			// A device without fn= is listed under its id.
			lock (lk) return new JavaScriptSerializer().Serialize(devs.Values.Select(d => new { id = d.Id, name = d.Name ?? d.Id }).ToArray());
		}

		// ---- framing ----
		internal static byte[] Frame(string src, string dst, string ns, string payload) {
			MemoryStream m = new MemoryStream();
			// The tags 0x08 and 0x28 are fields 1 and 5 with the varint wire type, each followed
			// by the value 0.
			m.WriteByte(0x08); m.WriteByte(0); // protocol_version CASTV2_1_0
			Field(m, 2, src); Field(m, 3, dst); Field(m, 4, ns);
			m.WriteByte(0x28); m.WriteByte(0); // payload_type STRING
			Field(m, 6, payload);
			int n = (int)m.Length;
			byte[] f = new byte[n + 4];
			// Big-endian length of the protobuf body; for example, n = 300 gives 00 00 01 2C.
			f[0] = (byte)(n >> 24); f[1] = (byte)(n >> 16); f[2] = (byte)(n >> 8); f[3] = (byte)n;
			// GetBuffer can be longer than the data written, so only n bytes are copied.
			Buffer.BlockCopy(m.GetBuffer(), 0, f, 4, n);
			return f;
		}

		static void Field(Stream m, int no, string s) {
			byte[] b = Encoding.UTF8.GetBytes(s ?? "");
			// The key is the field number shifted left by 3, OR the length-delimited wire type 2;
			// field 6 gives 0x32.
			m.WriteByte((byte)(no << 3 | 2));
			// Writes the length as a varint, seven bits per byte with the low bits first and the
			// high bit set on every byte but the last; 300 becomes 0xAC 0x02. A null string is
			// written as empty.
			for (uint v = (uint)b.Length; ; v >>= 7) { if (v < 0x80) { m.WriteByte((byte)v); break; } m.WriteByte((byte)(v | 0x80)); }
			m.Write(b, 0, b.Length);
		}

		static long Varint(byte[] b, ref int i) {
			long v = 0;
			for (int s = 0; ; s += 7) { byte x = b[i++]; v |= (long)(x & 0x7F) << s; if (x < 0x80) return v; }
		}

		static byte[] Exactly(Stream s, int n) {
			byte[] b = new byte[n];
			// Read can return fewer bytes than asked for, so the loop keeps reading. A return of 0
			// means the stream closed, and the EndOfStreamException ends the session loop.
			for (int o = 0, k; o < n; o += k) if ((k = s.Read(b, o, n - o)) <= 0) throw new EndOfStreamException();
			return b;
		}

		// One CastMessage from the stream: { source, destination, namespace, payload }.
		internal static string[] Read(Stream s) {
			byte[] h = Exactly(s, 4);
			int n = h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3];
			// A length with the top bit set comes out negative and is rejected, as is anything
			// over 64 KiB.
			if (n < 0 || n > 65536) throw new InvalidDataException("frame");
			byte[] b = Exactly(s, n);
			string[] f = new string[4];
			for (int i = 0; i < b.Length;) {
				long tag = Varint(b, ref i);
				// Varint fields such as the protocol version and payload type are skipped; any
				// wire type other than varint and length-delimited is rejected.
				if ((tag & 7) == 0) { Varint(b, ref i); continue; }
				if ((tag & 7) != 2) throw new InvalidDataException("wire type");
				int len = (int)Varint(b, ref i), no = (int)(tag >> 3);
				// Fields 2, 3 and 4 go to indexes 0–2 and field 6 to index 3; other
				// length-delimited fields are skipped. Any slot whose field is absent stays null.
				if (no >= 2 && no <= 4 || no == 6) f[no == 6 ? 3 : no - 2] = Encoding.UTF8.GetString(b, i, len);
				i += len;
			}
			return f;
		}

		// ---- connection ----
		public void Connect(string id) {
			Dev d;
			// An unknown id does nothing. The session runs on its own thread, so the caller does
			// not block on TCP and TLS.
			lock (lk) devs.TryGetValue(id ?? "", out d);
			if (d == null) return;
			Disconnect();
			new Thread(() => Session(d)) { IsBackground = true, Name = "cast-session" }.Start();
		}

		void Session(Dev d) {
			TcpClient c = new TcpClient();
			try {
				c.Connect(d.Ep);
				SslStream s = new SslStream(c.GetStream(), false, (a, cert, chain, err) => true); // the device's certificate is self-signed
				s.AuthenticateAsClient(d.Ep.Address.ToString());
				// The connection is published only after the handshake, and until then Send drops
				// messages. The timer's first tick comes after one second.
				lock (lk) { tcp = c; ssl = s; DeviceName = d.Name ?? d.Id; beat = new Timer(_ => Tick(), null, 1000, 1000); }
				// The virtual connection to receiver-0 has to be opened before LAUNCH is sent on
				// it.
				Send("receiver-0", NsConn, new { type = "CONNECT" });
				Send("receiver-0", NsRecv, new { type = "LAUNCH", appId = App, requestId = ++req });
				// Ends only by exception: end of stream, a bad frame, or the stream closed by
				// Drop.
				for (;;) Handle(Read(s));
			} catch { }
			// If this connection is still the current one, Drop resets everything. If a newer
			// session has replaced it, only this client is closed, so the newer one is left alone.
			lock (lk) if (tcp == c) Drop(); else c.Close();
		}

		static object G(object o, string k) {
			Dictionary<string, object> d = o as Dictionary<string, object>;
			object v;
			// Returns null for a non-dictionary or a missing key, so nested calls such as G(G(st,
			// "volume"), "level") never throw.
			return d != null && d.TryGetValue(k, out v) ? v : null;
		}

		void Handle(string[] m) {
			// A missing payload parses as null, every G lookup then yields null, and no branch
			// matches.
			object o = new JavaScriptSerializer().DeserializeObject(m[3] ?? "null");
			string type = G(o, "type") as string;
			if (m[2] == NsBeat && type == "PING") Send(m[0], NsBeat, new { type = "PONG" });
			else if (type == "RECEIVER_STATUS") {
				object st = G(o, "status"), level = G(G(st, "volume"), "level");
				if (level != null) Volume = Convert.ToDouble(level, CultureInfo.InvariantCulture);
				object app = (G(st, "applications") as object[] ?? new object[0]).FirstOrDefault(a => (G(a, "appId") as string) == App);
				string t = G(app, "transportId") as string;
				// Only a transport id not seen before triggers CONNECT and GET_STATUS; repeated
				// receiver statuses return here. Connected turns true only after that.
				if (t == null || t == transport) return;
				transport = t;
				Send(t, NsConn, new { type = "CONNECT" });
				Media(new { type = "GET_STATUS", requestId = ++req });
				Connected = true;
			} else if (type == "MEDIA_STATUS") {
				object ms = (G(o, "status") as object[] ?? new object[0]).FirstOrDefault();
				// An empty status list means no media session, so the player fields are reset.
				if (ms == null) { State = "NONE"; session = 0; TimeMs = DurationMs = 0; return; }
				session = Convert.ToInt64(G(ms, "mediaSessionId"), CultureInfo.InvariantCulture);
				// A status without playerState keeps the previous state.
				State = G(ms, "playerState") as string ?? State;
				object t = G(ms, "currentTime"), dur = G(G(ms, "media"), "duration");
				// Seconds become rounded milliseconds: 12.3456 gives 12346.
				if (t != null) TimeMs = Math.Round(Convert.ToDouble(t, CultureInfo.InvariantCulture) * 1000);
				if (dur != null) DurationMs = Math.Round(Convert.ToDouble(dur, CultureInfo.InvariantCulture) * 1000);
			}
		}

		// Heartbeat every 5 s; while playing, the media status every second.
		void Tick() {
			// Runs on the timer thread. With a one-second period, every fifth tick sends the
			// heartbeat PING.
			if (++ticks % 5 == 0) Send("receiver-0", NsBeat, new { type = "PING" });
			if (State == "PLAYING" || State == "BUFFERING") Media(new { type = "GET_STATUS", mediaSessionId = session, requestId = ++req });
		}

		void Send(string dst, string ns, object msg) {
			// The frame is built outside the lock. The write inside it keeps frames from the
			// session, timer and caller threads from interleaving; with no stream the message is
			// dropped.
			byte[] f = Frame("sender-0", dst, ns, new JavaScriptSerializer().Serialize(msg));
			lock (lk) {
				if (ssl == null) return;
				try { ssl.Write(f); ssl.Flush(); } catch { } // the reader notices a dead connection
			}
		}

		/// <summary>
		/// Reads the volatile field once, so the null check and the send use the same id. With no
		/// transport the message is dropped.
		/// </summary>
		void Media(object msg) { string t = transport; if (t != null) Send(t, NsMedia, msg); }

		/// <summary>
		/// Both callers hold lk. Drop clears every connection field and the public state, so later
		/// Sends and Media calls become no-ops.
		/// </summary>
		void Drop() {
			beat?.Dispose();
			try { ssl?.Close(); tcp?.Close(); } catch { }
			beat = null; ssl = null; tcp = null; transport = null; session = 0;
			Connected = false; DeviceName = ""; State = "NONE"; TimeMs = DurationMs = 0;
		}

		public void Disconnect() {
			lock (lk) {
				// lk is reentrant, so the Sends inside the lock work. After Drop the session
				// thread's Read fails, and its final check finds tcp no longer equal to its
				// client.
				if (ssl == null) return;
				if (transport != null) Send(transport, NsConn, new { type = "CLOSE" });
				Send("receiver-0", NsConn, new { type = "CLOSE" });
				Drop();
			}
		}

		// ---- media ----
		public void Load(string url, string title, string sub, string image, bool live, double startMs) {
			// The closure keeps url, title, image and live so that SetSubs can send the same LOAD
			// again with another subtitle track. A url containing ".m3u8" is sent as HLS; anything
			// else is sent as MP4.
			reload = (s, at, lang, style) => {
				Dictionary<string, object> media = new Dictionary<string, object> {
					{ "contentId", url }, { "contentType", (url ?? "").Contains(".m3u8") ? "application/x-mpegurl" : "video/mp4" },
					{ "streamType", live ? "LIVE" : "BUFFERED" },
					{ "metadata", new { metadataType = 0, title = title ?? "", images = string.IsNullOrEmpty(image) ? new object[0] : new object[] { new { url = image } } } } };
				bool on = !string.IsNullOrEmpty(s);
				if (on) media["tracks"] = new[] { new { trackId = 1, type = "TEXT", trackContentId = s, trackContentType = "text/vtt", subtype = "SUBTITLES", language = lang ?? "" } };
				if (style != null) media["textTrackStyle"] = style;
				// Autoplay unless the player is paused, and the start time is in seconds (90000 ms
				// gives 90). Track 1 is active only when a subtitle URL is given.
				Media(new { type = "LOAD", requestId = ++req, media, autoplay = State != "PAUSED", currentTime = at / 1000, activeTrackIds = on ? new[] { 1 } : new int[0] });
			};
			reload(sub, startMs, "", null);
		}

		public void SetSubs(string vtt, string lang, string size, string style) {
			// An empty vtt turns off every track with EDIT_TRACKS_INFO, without reloading the
			// media.
			if (string.IsNullOrEmpty(vtt)) { Media(new { type = "EDIT_TRACKS_INFO", mediaSessionId = session, activeTrackIds = new int[0], requestId = ++req }); return; }
			IPAddress me;
			// The local address of the connection to the device goes to subs.Publish along with
			// the text, and the URL it returns becomes the track's content id.
			lock (lk) me = tcp == null ? null : ((IPEndPoint)tcp.Client.LocalEndPoint).Address;
			string u = subs.Publish(vtt, me);
			double scale;
			// An unparsable size falls back to scale 1.
			if (!double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out scale)) scale = 1;
			// Reloads at the current TimeMs so playback resumes near where it was; the edge style
			// is uppercased ("outline" becomes "OUTLINE"). Nothing happens before the first Load
			// or when Publish returns null.
			if (u != null && reload != null) reload(u, TimeMs, lang, new { fontScale = scale, edgeType = string.IsNullOrEmpty(style) ? "NONE" : style.ToUpperInvariant() });
		}

		public void Play() { Media(new { type = "PLAY", mediaSessionId = session, requestId = ++req }); }
		public void Pause() { Media(new { type = "PAUSE", mediaSessionId = session, requestId = ++req }); }
		public void Stop() { Media(new { type = "STOP", mediaSessionId = session, requestId = ++req }); }
		/// <summary>
		/// Negative positions clamp to 0, and milliseconds become seconds.
		/// </summary>
		public void Seek(double ms) { Media(new { type = "SEEK", mediaSessionId = session, currentTime = Math.Max(0, ms) / 1000, requestId = ++req }); }
		/// <summary>
		/// Volume is a receiver command, not a media one, and the level is clamped to the range
		/// 0–1.
		/// </summary>
		public void SetVolume(double v) { Send("receiver-0", NsRecv, new { type = "SET_VOLUME", volume = new { level = Math.Max(0, Math.Min(1, v)) }, requestId = ++req }); }
	}
}
