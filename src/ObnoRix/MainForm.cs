/*
 * Shows the web page in a WebBrowser placed over a black video panel, and creates an mpv player
 * once that panel has a window handle. The page calls native code through the Bridge set as
 * ObjectForScripting, and native events return through Emit on the UI thread. SetPlaying chooses
 * whether the page or the video is in front, keeping any multi-view tiles above both. Tiles are
 * extra panels, each with its own Mpv, created by MvOpen, placed by MvLayout, driven by index and
 * torn down by MvClose, which also runs when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObnoRix
{
    // Hoofdvenster: de web-app in een WebBrowser, met daaronder het mpv-videopaneel.
    internal sealed class MainForm : Form
    {
        readonly WebBrowser web;
        readonly Panel video;
        readonly Bridge bridge;
        /// <summary>
        /// Each tile pairs its panel with its player, and the list index is the tile number the
        /// page uses.
        /// </summary>
        readonly List<KeyValuePair<Panel, Mpv>> tiles = new List<KeyValuePair<Panel, Mpv>>();
        /// <summary>
        /// Window state to restore on leaving fullscreen.
        /// </summary>
        FormWindowState before;

        public Mpv Player { get; private set; }
        public readonly License Lic = new License();
        public readonly Cast Caster = new Cast();
        public bool IsFullscreen { get { return FormBorderStyle == FormBorderStyle.None; } }

        public MainForm()
        {
            Text = Program.AppName;
            BackColor = Color.Black;
            Size = new Size(1280, 720);
            video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            // Mpv needs the panel's native handle, so it is created only once that handle exists.
            video.HandleCreated += (s, e) =>
            {
                try { Player = new Mpv(video.Handle.ToInt64(), Emit); }
                catch (Exception) { Player = null; } // geen libmpv: Bridge leest null als "geen speler"
            };
            bridge = new Bridge(this);
            web = new WebBrowser { Dock = DockStyle.Fill, ObjectForScripting = bridge };
            Controls.Add(video);
            Controls.Add(web);
            web.BringToFront();
            web.Navigate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "index.html"));
            FormClosing += (s, e) => { MvClose(); Player?.Shutdown(); };
        }

        // Event naar de pagina, vanaf elke thread.
        public void Emit(string name, string data)
        {
            // BeginInvoke needs a live handle, so events that arrive before the handle exists or
            // after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // Re-posts the call onto the UI thread without waiting for it.
            if (InvokeRequired) { BeginInvoke((Action<string, string>)Emit, name, data); return; }
            // Calls the page's global nativeEvent function; while no document is loaded, nothing
            // happens.
            web.Document?.InvokeScript("nativeEvent", new object[] { name, data });
        }

        public void ToggleFullscreen()
        {
            // Setting Normal first means the switch to Maximized takes effect even when the window
            // was already maximized.
            if (!IsFullscreen) { before = WindowState; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
            else { FormBorderStyle = FormBorderStyle.Sizable; WindowState = before; }
        }

        public void SetPlaying(bool on)
        {
            if (on) video.BringToFront(); else web.BringToFront();
            foreach (var t in tiles) t.Key.BringToFront();
        }

        // --- meerdere streams: één paneel met eigen Mpv per tegel ---
        public void MvOpen(int n)
        {
            // Old tiles are closed first, and the count is capped by bridge.mvMax().
            MvClose();
            for (int i = 0; i < Math.Min(n, bridge.mvMax()); i++)
            {
                // k is a copy of the loop index, so each tile's callback keeps its own number;
                // events reach the page as "mv0:name", "mv1:name" and so on.
                int k = i;
                // Each tile fills the client area until MvLayout places it.
                var p = new Panel { BackColor = Color.Black, Bounds = ClientRectangle };
                Controls.Add(p);
                p.BringToFront();
                tiles.Add(new KeyValuePair<Panel, Mpv>(p, new Mpv(p.Handle.ToInt64(), (name, data) => Emit("mv" + k + ":" + name, data))));
            }
        }

        public void MvLayout(string json)
        {
            // Expects a JSON array of objects with x, y, w and h. A non-array changes nothing, and
            // extra entries or extra tiles are ignored.
            object[] r = new JavaScriptSerializer().DeserializeObject(json) as object[] ?? new object[0];
            for (int i = 0; i < r.Length && i < tiles.Count; i++)
            {
                var d = (Dictionary<string, object>)r[i];
                tiles[i].Key.Bounds = new Rectangle(Convert.ToInt32(d["x"]), Convert.ToInt32(d["y"]), Convert.ToInt32(d["w"]), Convert.ToInt32(d["h"]));
            }
        }

        /// <summary>
        /// An index out of range gives null, so commands for missing tiles are ignored.
        /// </summary>
        Mpv Tile(int i) { return i >= 0 && i < tiles.Count ? tiles[i].Value : null; }
        public void MvPlay(int i, string url) { Mpv m = Tile(i); if (m == null) return; m.Open(url); m.Prepare(); m.Play(); }
        public void MvStop(int i) { Tile(i)?.Stop(); }
        /// <summary>
        /// Mutes every tile except i, so only one tile is heard.
        /// </summary>
        public void MvAudio(int i) { if (Tile(i) == null) return; for (int j = 0; j < tiles.Count; j++) tiles[j].Value.SetMute(j != i); }

        public void MvClose()
        {
            foreach (var t in tiles)
            {
                // Each player is stopped and shut down before its panel is removed and disposed.
                t.Value.Stop();
                t.Value.Shutdown();
                Controls.Remove(t.Key);
                t.Key.Dispose();
            }
            tiles.Clear();
        }
    }
}
