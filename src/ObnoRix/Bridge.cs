/*
 * Exposes a COM-visible object whose public methods script in the hosted page calls for recording,
 * downloads, playback, casting, multi-stream views, licensing, updates and the clipboard. Most
 * methods forward to objects the form owns (player, license, caster), which are read through
 * properties on every call, so an absent player or caster yields a fixed default rather than an
 * error. The recorder and downloader are static, so every Bridge instance shares them. Closing the
 * window and toggling fullscreen are posted to the form's thread with BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObnoRix
{
    // COM-zichtbare brug: de javascript kan per reflectie aanroepen
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class Bridge
    {
        private readonly MainForm form;
        internal Bridge(MainForm f)
        {
            form = f;
            // Only the first Bridge creates the shared Downloads and Recorder, and later instances
            // reuse them.
            if (D == null)
                D = new Downloads();
            if (Rec == null)
                Rec = new Recorder();
        }

        // --- Opnemen ---
        private static Downloads D;
        private static Recorder Rec;
        public bool recAvailable() { return true; }
        public string recAdd(string id, string u, string title, string from, string until, string meta, bool cu)
        {
            // When the license check fails, callers get an empty string instead of the recorder's
            // result.
            if (!L.Allowed())
                return "";
            return Rec.Add(id, u, title, from, until, meta, cu);
        }
        public string recList() { return Rec.List(); }
        public void recRemove(string id) { Rec.Remove(id); }
        public void recStop(string id) { Rec.Stop(id); }
        public bool recExact() { return true; }
        public void recAskExact() { }

        // --- Downloads ---
        public bool dlAvailable() { return true; }
        public string dlStart(string id, string u, string ext, string title, string meta) { return D.Start(id, u, ext, title, meta); }
        public string dlList() { return D.List(); }
        public void dlRemove(string id) { D.Remove(id); }

        // --- Afspelen ---
        private Mpv P { get { return form.Player; } }
        private License L { get { return form.Lic; } }
        /// <summary>
        /// Unlike castLoad, this emits an "error" event with the text "LICENTIE", so the page can
        /// react to the refusal.
        /// </summary>
        public void open(string u) { if (!L.Allowed()) { form.Emit("error", "LICENTIE"); return; } P?.Open(u); }
        public void setUserAgent(string ua)
        {
            // The player receives every value, including null or empty, but the downloader and
            // recorder keep their previous agent unless the new one is non-empty.
            P?.SetUserAgent(ua);
            if (!string.IsNullOrEmpty(ua))
            {
                if (D != null) D.UserAgent = ua;
                if (Rec != null) Rec.UserAgent = ua;
            }
        }
        public void prepare() { P?.Prepare(); }
        public void play() { P?.Play(); }
        public void pause() { P?.Pause(); }
        public void stop() { P?.Stop(); }
        public void seek(double ms) { P?.Seek(ms); }
        /// <summary>
        /// These getters return neutral values (0, "NONE", "[]") while no player exists, so the
        /// script can poll before playback starts.
        /// </summary>
        public double getTime() { return P?.Time ?? 0; }
        public double getDuration() { return P?.Duration ?? 0; }
        public string getState() { return P?.State ?? "NONE"; }
        public string getTracks() { return P?.Tracks ?? "[]"; }
        public string getCurrentStreams() { return P?.Current ?? "[]"; }
        public void selectTrack(string type, int index) { P?.SelectTrack(type, index); }
        public void setSubs(bool on) { P?.SetSubs(on); }

        // --- platform / update ---
        public bool isTv() { return false; }
        public bool isPhone() { return false; }
        public bool updCan() { return true; }
        public void updStart(string u, string sha)
        {
            if (!updCan()) return;
            // Progress is reported as events named "upd:" plus the stage, and the finish callback
            // closes the form on its own thread.
            Update.Start(u, sha,
                (s, d) => form.Emit("upd:" + s, d),
                () => form.BeginInvoke((MethodInvoker)form.Close));
        }
        public void exit() { form.BeginInvoke((MethodInvoker)form.Close); }

        // --- link-uitwisseling ---
        public bool openUrl(string u)
        {
            if (u == null || !u.StartsWith("https://")) return false;
            try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); return true; }
            catch { return false; }
        }

        // --- beeldverhouding / volume / fullscreen ---
        public void setResize(string mode) { P?.SetAspect(mode); }
        /// <summary>
        /// With no player, volume reads as 1 and mute as false; the cast volume getter further down
        /// returns 0 instead.
        /// </summary>
        public double getVolume() { return P?.GetVolume() ?? 1; }
        public void setVolume(double v) { P?.SetVolume(v); }
        /// <summary>
        /// Mute is toggled by reading the current state and writing its inverse, which does nothing
        /// when no player exists.
        /// </summary>
        public void toggleMute() { if (P != null) P.SetMute(!P.GetMute()); }
        public bool getMute() { return P?.GetMute() ?? false; }
        public void toggleFullscreen()
        {
            form.BeginInvoke((MethodInvoker)form.ToggleFullscreen);
        }
        public bool isFullscreen() { return form.IsFullscreen; }

        public void setPlaying(bool on) { form.SetPlaying(on); }

        // --- licentie ---
        public string licStatus() { return L.StatusJson(); }
        public bool licActivate(string key) { return L.Activate(key); }
        public string licToken() { return L.Token(); }
        public bool licRevoke(string proof) { return L.Revoke(proof); }

        // --- casten ---
        private Cast C { get { return form.Caster; } }
        /// <summary>
        /// Cast support depends on whether the form currently has a caster, and every cast call
        /// below is a no-op or a default while it is null.
        /// </summary>
        public bool castAvailable() { return C != null; }
        public void castScan(bool on) { C?.Scan(on); }
        public string castDevices() { return C?.DevicesJson() ?? "[]"; }
        public void castConnect(string id) { C?.Connect(id); }
        public void castDisconnect() { C?.Disconnect(); }
        public bool castConnected() { return C != null && C.Connected; }
        public string castDevice() { return C?.DeviceName ?? ""; }
        /// <summary>
        /// An unlicensed load returns silently with no event emitted.
        /// </summary>
        public void castLoad(string url, string title, string sub, string image, bool live, double startMs) { if (!L.Allowed()) return; C?.Load(url, title, sub, image, live, startMs); }
        public void castSubs(string vtt, string lang, string size, string style) { C?.SetSubs(vtt, lang, size, style); }
        public void castPlay() { C?.Play(); }
        public void castPause() { C?.Pause(); }
        public void castStop() { C?.Stop(); }
        public void castSeek(double ms) { C?.Seek(ms); }
        public double castTime() { return C?.TimeMs ?? 0; }
        public double castDuration() { return C?.DurationMs ?? 0; }
        public string castState() { return C?.State ?? "NONE"; }
        public double castGetVolume() { return C?.Volume ?? 0; }
        public void castSetVolume(double v) { C?.SetVolume(v); }

        // --- meerdere streams ---
        public int mvMax() { return 4; }
        public void mvOpen(int n) { form.MvOpen(n); }
        public void mvLayout(string json) { form.MvLayout(json); }
        /// <summary>
        /// Same license gate and "LICENTIE" error event as open; the slot index is passed to the
        /// form unchanged.
        /// </summary>
        public void mvPlay(int i, string url) { if (!L.Allowed()) { form.Emit("error", "LICENTIE"); return; } form.MvPlay(i, url); }
        public void mvStop(int i) { form.MvStop(i); }
        public void mvAudio(int i) { form.MvAudio(i); }
        public void mvClose() { form.MvClose(); }

        // Klembord voor plakken met CTRL+V.
        public string clipText()
        {
            // If reading the clipboard throws, the script gets an empty string, the same as when
            // no text is present.
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch { return ""; }
        }
    }
}
