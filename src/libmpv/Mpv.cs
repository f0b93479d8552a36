/*
 * Wraps libmpv as a player engine that draws into a host window. The constructor sets options,
 * initializes the handle, observes six properties and starts a background thread that blocks in
 * mpv_wait_event. Host calls such as Open, Prepare, Play, Seek and the track and volume setters
 * become mpv commands and property writes on the caller's thread. The event thread updates the
 * shared fields and reports prepared, buffering, completed, error and subtitle through emit, so
 * those callbacks run on that thread. The expected order is Open, then Prepare, then Play. The
 * sync lock guards the url, entry ids, track JSON and trackMap, while the volatile flags are
 * touched outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ObnoRix
{
    // libmpv als speler-engine: mpv rendert het video-oppervlak via de `wid`-property
    // naar het opgegeven venster, terwijl playback- en track-state via events en
    // properties naar de host gaan.
    // Alle mpv-C-functies blokkeren; de event-loop draait op een eigen thread.
    internal sealed class Mpv
    {
        const string Lib = "libmpv-2.dll";

        /// <summary>
        /// These are mpv_format values, used both when observing properties and when checking the
        /// format of a property-change event.
        /// </summary>
        const int FMT_NONE = 0, FMT_STRING = 1, FMT_FLAG = 3, FMT_DOUBLE = 5;
        const int EV_SHUTDOWN = 1, EV_START_FILE = 6, EV_END_FILE = 7, EV_FILE_LOADED = 8, EV_PROPERTY_CHANGE = 22;
        /// <summary>
        /// Only these two end-file reasons are acted on; any other reason for the active entry
        /// sends nothing to the host.
        /// </summary>
        const int END_EOF = 0, END_ERROR = 4;

        [DllImport(Lib)] static extern IntPtr mpv_create();
        [DllImport(Lib)] static extern int mpv_initialize(IntPtr h);
        [DllImport(Lib)] static extern void mpv_terminate_destroy(IntPtr h);
        /// <summary>
        /// Names and values go in as NUL-terminated UTF-8 bytes built by U, because mpv reads them
        /// as C strings.
        /// </summary>
        [DllImport(Lib)] static extern int mpv_set_option_string(IntPtr h, byte[] name, byte[] value);
        [DllImport(Lib)] static extern int mpv_set_property_string(IntPtr h, byte[] name, byte[] value);
        /// <summary>
        /// The returned string belongs to mpv and must be released with mpv_free, which Get does
        /// after copying it.
        /// </summary>
        [DllImport(Lib)] static extern IntPtr mpv_get_property_string(IntPtr h, byte[] name);
        /// <summary>
        /// args must be a NULL-terminated array of pointers to UTF-8 strings; Command builds and
        /// frees it.
        /// </summary>
        [DllImport(Lib)] static extern int mpv_command(IntPtr h, IntPtr[] args);
        [DllImport(Lib)] static extern int mpv_command_async(IntPtr h, ulong userdata, IntPtr[] args);
        [DllImport(Lib)] static extern int mpv_observe_property(IntPtr h, ulong userdata, byte[] name, int format);
        [DllImport(Lib)] static extern IntPtr mpv_wait_event(IntPtr h, double timeout);
        [DllImport(Lib)] static extern void mpv_wakeup(IntPtr h);
        [DllImport(Lib)] static extern void mpv_free(IntPtr p);
        [DllImport(Lib)] static extern IntPtr mpv_error_string(int error);

        /// <summary>
        /// Shutdown sets this to IntPtr.Zero, which turns Set, Command and RebuildTracks into
        /// no-ops.
        /// </summary>
        IntPtr h;
        Thread loop;
        readonly Action<string, string> emit;     // events naar de host (prepared/buffering/completed/error/subtitle)
        readonly object sync = new object();
        string url;
        /// <summary>
        /// A value of -1 means no active entry. Handle only reports file-loaded and end-file events
        /// when this is positive and matches the entry in the event.
        /// </summary>
        long currentEntry = -1;                   // playlist-entry id van de recentelijk geopende url
        long startedEntry = -1;                   // welke playlist-entry id in start-file draait
        /// <summary>
        /// prepared gates the buffering reports and the state updates. cacheWait holds the last
        /// paused-for-cache value, so buffering is emitted only when it changes.
        /// </summary>
        volatile bool prepared, paused = true, subsOn, cacheWait;
        volatile string state = "NONE";           // NONE|IDLE|READY|PAUSED|PLAYING
        /// <summary>
        /// Both values are in seconds and are written by the event thread; Time and Duration turn
        /// them into milliseconds.
        /// </summary>
        double timeSec, durSec;
        string tracksJson = "[]", currentJson = "[]";
        /// <summary>
        /// Each position here matches an index in the Tracks JSON and maps it to a type key and an
        /// mpv track id; SelectTrack looks tracks up by that position.
        /// </summary>
        readonly List<KeyValuePair<string, string>> trackMap = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// This holds the subtitle track picked while subtitles may be off, so SetSubs can apply it
        /// later. When it is null, the first text track is used.
        /// </summary>
        string chosenSid;
        string lastSub = "";

        /// <summary>
        /// Options must be set before mpv_initialize and the observers added after it. wid is the
        /// native window handle, passed as a decimal string.
        /// </summary>
        public Mpv(long wid, Action<string, string> emit)
        {
            this.emit = emit;
            h = mpv_create();
            if (h == IntPtr.Zero) throw new Exception("libmpv kon niet starten");
            Opt("wid", wid.ToString(CultureInfo.InvariantCulture));
            Opt("config", "no");
            Opt("terminal", "no");
            Opt("input-default-bindings", "no");
            Opt("input-vo-keyboard", "no");
            Opt("input-cursor", "no");
            Opt("cursor-autohide", "no");
            Opt("osc", "no");
            Opt("osd-level", "0");
            Opt("load-scripts", "no");
            Opt("ytdl", "no"); // we geven direct urls
            // With idle=yes, mpv stays alive when the playlist is empty, so a stop or the end of a
            // file does not shut the core down.
            Opt("idle", "yes");
            Opt("keep-open", "no");
            Opt("force-window", "yes");
            Opt("background-color", "#000000");
            Opt("audio-display", "no"); // albumart/cover streams niet als video-track tonen
            Opt("vo", "gpu-next");
            Opt("hwdec", "auto-safe");
            Opt("sub-visibility", "no");
            Opt("sub-auto", "no");
            Opt("audio-file-auto", "no");
            Opt("network-timeout", "20");
            Opt("cache", "yes");
            Opt("demuxer-max-bytes", "150MiB");
            Opt("demuxer-readahead-secs", "20");
            // stream-reconnect via lavf:
            //   reconnect=1                   : reconnect bij network-hickups
            //   reconnect_streamed=1          : ook voor non-seekable/streamed demuxers
            //   reconnect_delay_max=5         : maximaal aantal sec tussen pogingen
            Opt("stream-lavf-o", "reconnect=1,reconnect_streamed=1,reconnect_delay_max=5");
            // standaard-UA; per stream te overschrijven via SetUserAgent.
            Opt("user-agent", "ObnoRix/1.0 (Windows) mpv");
            Opt("volume-max", "100");
            // A negative return is an mpv error code.
            if (mpv_initialize(h) < 0) throw new Exception("libmpv kon niet initialiseren");
            // The userdata numbers are not read back, because Handle dispatches by property name.
            // track-list is observed with FMT_NONE only to get change notices; RebuildTracks then
            // reads its fields as strings.
            mpv_observe_property(h, 1, U("time-pos"), FMT_DOUBLE);
            mpv_observe_property(h, 2, U("duration"), FMT_DOUBLE);
            mpv_observe_property(h, 3, U("paused-for-cache"), FMT_FLAG);
            mpv_observe_property(h, 4, U("pause"), FMT_FLAG);
            mpv_observe_property(h, 5, U("track-list"), FMT_NONE);
            mpv_observe_property(h, 6, U("sub-text"), FMT_STRING);
            // As a background thread, it does not keep the process alive if Shutdown is never
            // called.
            loop = new Thread(EventLoop) { IsBackground = true, Name = "mpv-events" };
            loop.Start();
        }

        /// <summary>
        /// The appended "\0" becomes the C terminator, so "pause" encodes to 6 bytes.
        /// </summary>
        static byte[] U(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
        void Opt(string n, string v) { mpv_set_option_string(h, U(n), U(v)); }
        void Set(string n, string v) { if (h != IntPtr.Zero) mpv_set_property_string(h, U(n), U(v)); }

        /// <summary>
        /// It returns null when mpv reports the property as unavailable. Otherwise the text is
        /// copied into a managed string before mpv's buffer is freed.
        /// </summary>
        string Get(string n)
        {
            IntPtr p = mpv_get_property_string(h, U(n));
            if (p == IntPtr.Zero) return null;
            try { return Utf8(p); } finally { mpv_free(p); }
        }

        /// <summary>
        /// It counts bytes up to the NUL and then decodes them as UTF-8; for example, bytes 68 69
        /// 00 give n=2.
        /// </summary>
        static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Each argument is copied into unmanaged memory. The extra last slot stays IntPtr.Zero and
        /// serves as the array's terminator. The finally block frees every copied argument, even if
        /// mpv_command throws.
        /// </summary>
        void Command(params string[] args)
        {
            if (h == IntPtr.Zero) return;
            IntPtr[] a = new IntPtr[args.Length + 1];
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] b = U(args[i]);
                    a[i] = Marshal.AllocHGlobal(b.Length);
                    Marshal.Copy(b, 0, a[i], b.Length);
                }
                mpv_command(h, a);
            }
            finally { for (int i = 0; i < args.Length; i++) if (a[i] != IntPtr.Zero) Marshal.FreeHGlobal(a[i]); }
        }

        // ---------------- geëxposeerde API (loadUrl/play/pause/stop/seek + state) ----------------

        public void Open(string u)
        {
            // The state is reset before the stop, with currentEntry at -1. Any end-file or
            // file-loaded event from the previous entry then fails the entry check and is dropped.
            lock (sync)
            {
                url = u;
                prepared = false;
                state = "IDLE";
                timeSec = 0; durSec = 0;
                tracksJson = "[]"; currentJson = "[]";
                trackMap.Clear(); chosenSid = null;
                subsOn = false;
                currentEntry = -1;
            }
            Command("stop");
            // This resets track selection for the next file: subtitles off, audio and video chosen
            // automatically.
            Set("sid", "no"); Set("aid", "auto"); Set("vid", "auto");
        }

        public void SetUserAgent(string ua) { if (!string.IsNullOrEmpty(ua)) Set("user-agent", ua); }

        /// <summary>
        /// Setting pause first means the loaded file starts paused. Because of loadfile replace,
        /// the new file is the only playlist entry, so playlist/0/id is its id. If that id cannot
        /// be parsed, currentEntry stays -1 and no prepared event will come.
        /// </summary>
        public void Prepare()
        {
            string u;
            lock (sync) { if (url == null) return; u = url; }
            Set("pause", "yes");
            Command("loadfile", u, "replace");
            long id; long.TryParse(Get("playlist/0/id"), out id);
            lock (sync) currentEntry = id > 0 ? id : -1;
        }

        /// <summary>
        /// Before the file is prepared, only the pause property changes; the pause event updates
        /// state later.
        /// </summary>
        public void Play() { Set("pause", "no"); if (prepared) state = "PLAYING"; }
        public void Pause() { Set("pause", "yes"); if (prepared) state = "PAUSED"; }
        public void Stop() { lock (sync) { prepared = false; state = "NONE"; currentEntry = -1; } Command("stop"); }
        /// <summary>
        /// Milliseconds become seconds with at most three decimals, and negative values are clamped
        /// to 0. For example, 90500 becomes "90.5" as an absolute seek.
        /// </summary>
        public void Seek(double ms) { Command("seek", (Math.Max(0, ms) / 1000.0).ToString("0.###", CultureInfo.InvariantCulture), "absolute"); }

        /// <summary>
        /// For example, 12.3456 seconds rounds to 12346 milliseconds.
        /// </summary>
        public double Time { get { return Math.Round(timeSec * 1000); } }
        public double Duration { get { return Math.Round(durSec * 1000); } }
        public string State { get { return state; } }
        public string Tracks { get { lock (sync) return tracksJson; } }
        public string Current { get { lock (sync) return currentJson; } }

        /// <summary>
        /// index is a position in the Tracks JSON, not an mpv track id, and out-of-range values are
        /// ignored. A subtitle choice is only stored while subtitles are off.
        /// </summary>
        public void SelectTrack(string type, int index)
        {
            KeyValuePair<string, string> sel;
            lock (sync)
            {
                if (index < 0 || index >= trackMap.Count) return;
                sel = trackMap[index];
            }
            if (sel.Key == "AUDIO") Set("aid", sel.Value);
            else if (sel.Key == "TEXT") { chosenSid = sel.Value; if (subsOn) Set("sid", sel.Value); }
            else if (sel.Key == "VIDEO") Set("vid", sel.Value);
        }

        /// <summary>
        /// Turning subtitles on applies the chosen text track, or else the first one; with no text
        /// tracks, nothing is set. Turning them off also emits an empty subtitle, so the host
        /// clears the text at once.
        /// </summary>
        public void SetSubs(bool on)
        {
            subsOn = on;
            if (on)
            {
                string sid = chosenSid;
                if (sid == null) lock (sync) { foreach (var kv in trackMap) if (kv.Key == "TEXT") { sid = kv.Value; break; } }
                if (sid != null) Set("sid", sid);
            }
            else { Set("sid", "no"); lastSub = ""; emit("subtitle", ""); }
        }

        /// <summary>
        /// The 0..1 value is clamped and scaled to an integer percent: 0.456 becomes 46 and 1.7
        /// becomes 100, which matches volume-max.
        /// </summary>
        public void SetVolume(double v) { Set("volume", ((int)Math.Round(Math.Max(0, Math.Min(1, v)) * 100)).ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// If parsing fails, v stays 0, so the result is 0.
        /// </summary>
        public double GetVolume() { double v; double.TryParse(Get("volume"), NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v / 100.0; }
        public void SetMute(bool m) { Set("mute", m ? "yes" : "no"); }
        public bool GetMute() { return Get("mute") == "yes"; }
        /// <summary>
        /// "zoom" fills the window by cropping, "fill" stretches by dropping the aspect ratio, and
        /// any other mode letterboxes.
        /// </summary>
        public void SetAspect(string mode) { Set("panscan", mode == "zoom" ? "1.0" : "0.0"); Set("keepaspect", mode == "fill" ? "no" : "yes"); }

        /// <summary>
        /// quit makes mpv post SHUTDOWN, which ends EventLoop; the Join waits for that for up to 3
        /// seconds. h is cleared before destroy so that later Set and Command calls do nothing.
        /// </summary>
        public void Shutdown()
        {
            IntPtr x = h;
            if (x == IntPtr.Zero) return;
            Command("quit"); loop.Join(3000); // de event-loop moet eerst SHUTDOWN zien, anders blijft destroy op hem wachten
            h = IntPtr.Zero;
            try { mpv_terminate_destroy(x); } catch { }
        }

        // ---------------- events ----------------

        void EventLoop()
        {
            // The handle is copied once, and a timeout of -1 blocks until an event arrives.
            IntPtr x = h;
            while (true)
            {
                IntPtr ev = mpv_wait_event(x, -1);
                // In mpv_event, event_id is at offset 0 and error at 4; data sits at 16, after the
                // 8-byte reply_userdata.
                int id = Marshal.ReadInt32(ev, 0);
                if (id == EV_SHUTDOWN) return;
                IntPtr data = Marshal.ReadIntPtr(ev, 16);
                // Exceptions from decoding or from the host callback are swallowed, so the loop
                // thread keeps running.
                try { Handle(id, Marshal.ReadInt32(ev, 4), data); } catch { }
            }
        }

        void Handle(int id, int error, IntPtr data)
        {
            switch (id)
            {
                case EV_START_FILE:
                    {
                        // start-file data begins with the int64 playlist_entry_id.
                        long entry = Marshal.ReadInt64(data, 0);
                        lock (sync)
                        {
                            startedEntry = entry;
                        }
                        break;
                    }
                case EV_FILE_LOADED:
                    {
                        bool prepareNow;
                        lock (sync)
                            prepareNow = currentEntry > 0 && startedEntry == currentEntry && !prepared;
                        if (!prepareNow) break;
                        prepared = true;
                        state = "READY";
                        RebuildTracks();
                        emit("prepared", "");
                        break;
                    }
                case EV_END_FILE:
                    {
                        // mpv_event_end_file holds reason at offset 0, error at 4 and the int64
                        // entry id at 8.
                        int reason = Marshal.ReadInt32(data, 0);
                        int e = Marshal.ReadInt32(data, 4);
                        long entry = Marshal.ReadInt64(data, 8);
                        bool active;
                        lock (sync) active = currentEntry > 0 && entry == currentEntry;
                        if (!active) break;
                        // After EOF or an error, currentEntry goes back to -1, so no further
                        // events for that entry reach the host.
                        if (reason == END_EOF) { state = "NONE"; lock (sync) currentEntry = -1; emit("completed", ""); }
                        else if (reason == END_ERROR) { state = "NONE"; prepared = false; lock (sync) currentEntry = -1; emit("error", Utf8(mpv_error_string(e)) ?? "mpv-fout"); }
                        break;
                    }
                case EV_PROPERTY_CHANGE:
                    {
                        // mpv_event_property holds the name pointer at offset 0, the format at 8
                        // and the value pointer at 16.
                        string name = Utf8(Marshal.ReadIntPtr(data, 0));
                        int fmt = Marshal.ReadInt32(data, 8);
                        IntPtr p = Marshal.ReadIntPtr(data, 16);
                        switch (name)
                        {
                            // When the value is unavailable, its format is not DOUBLE and the time
                            // resets to 0.
                            case "time-pos": timeSec = fmt == FMT_DOUBLE ? ReadDouble(p) : 0; break;
                            case "duration": durSec = fmt == FMT_DOUBLE ? ReadDouble(p) : 0; break;
                            case "paused-for-cache":
                                {
                                    // For FMT_FLAG, the value points to a 32-bit int.
                                    bool on = fmt == FMT_FLAG && Marshal.ReadInt32(p) != 0;
                                    if (on != cacheWait) { cacheWait = on; if (prepared) emit("buffering", on ? "1" : "0"); }
                                    break;
                                }
                            case "pause": paused = fmt == FMT_FLAG && Marshal.ReadInt32(p) != 0; if (prepared) state = paused ? "PAUSED" : "PLAYING"; break;
                            // The track JSON is rebuilt on the event thread whenever the track
                            // list changes.
                            case "track-list": RebuildTracks(); break;
                            case "sub-text":
                                {
                                    // For FMT_STRING, the value points to a char*, so it is read
                                    // twice before decoding.
                                    string st = fmt == FMT_STRING ? (Utf8(Marshal.ReadIntPtr(p)) ?? "") : "";
                                    // While subtitles are off, any text becomes empty, so the host
                                    // only gets one empty subtitle.
                                    if (!subsOn) st = "";
                                    if (st != lastSub) { lastSub = st; emit("subtitle", st); }
                                    break;
                                }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The 8 bytes are read as an int64 and reinterpreted as an IEEE double.
        /// </summary>
        static double ReadDouble(IntPtr p)
        {
            if (p == IntPtr.Zero) return 0;
            return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p));
        }

        // bouwt tracks[]/current-tracks[] JSON: {index,type,extra_info:"{mime,language,...}"}
        void RebuildTracks()
        {
            // Only audio, subtitle and video tracks that are not album art are kept. index counts
            // only kept tracks, so JSON positions line up with trackMap. extra_info is an object
            // serialized into a quoted string, for example
            // "{\"language\":\"eng\",\"channels\":\"2\"}".
            if (h == IntPtr.Zero) return;
            int n; int.TryParse(Get("track-list/count"), out n);
            StringBuilder all = new StringBuilder("["), cur = new StringBuilder("[");
            var map = new List<KeyValuePair<string, string>>();
            int index = 0;
            for (int i = 0; i < n; i++)
            {
                string pre = "track-list/" + i + "/";
                string ty = Get(pre + "type");
                string key = ty == "audio" ? "AUDIO" : ty == "sub" ? "TEXT" : ty == "video" ? "VIDEO" : null;
                if (key == null) continue;
                if (Get(pre + "albumart") == "yes") continue;
                string tid = Get(pre + "id");
                string lang = Get(pre + "lang");
                string title = Get(pre + "title");
                string codec = Get(pre + "codec");
                // A missing language becomes "und".
                if (string.IsNullOrEmpty(lang)) lang = "und";
                StringBuilder ex = new StringBuilder("{");
                if (codec != null) ex.Append("\"mime\":" + Q(codec) + ",");
                // The channel count defaults to "2" when it is unknown, and every number is
                // written as a JSON string.
                if (key == "AUDIO") ex.Append("\"language\":" + Q(lang) + ",\"channels\":" + Q(Get(pre + "demux-channel-count") ?? "2"));
                else if (key == "TEXT") { ex.Append("\"track_lang\":" + Q(lang)); if (!string.IsNullOrEmpty(title)) ex.Append(",\"label\":" + Q(title)); }
                else ex.Append("\"Width\":" + Q(Get(pre + "demux-w") ?? "0") + ",\"Height\":" + Q(Get(pre + "demux-h") ?? "0"));
                ex.Append("}");
                string exs = Q(ex.ToString());
                if (all.Length > 1) all.Append(',');
                all.Append("{\"index\":" + index + ",\"type\":\"" + key + "\",\"extra_info\":" + exs + "}");
                // A text track counts as current once it is chosen, even while sid is "no".
                // Current therefore shows the user's choice whether or not subtitles are shown.
                bool selected = Get(pre + "selected") == "yes" || (key == "TEXT" && tid == chosenSid);
                if (selected) { if (cur.Length > 1) cur.Append(','); cur.Append("{\"index\":" + index + ",\"type\":\"" + key + "\",\"extra_info\":" + exs + "}"); }
                map.Add(new KeyValuePair<string, string>(key, tid));
                index++;
            }
            all.Append(']'); cur.Append(']');
            // All three outputs are swapped in together under the lock, so readers never see a mix
            // of old and new lists.
            lock (sync)
            {
                tracksJson = all.ToString();
                currentJson = cur.ToString();
                trackMap.Clear(); trackMap.AddRange(map);
            }
        }

        public static string Q(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
