/*
 * Exercises multi-view tiles, scheduled recordings and the self-updater through the bridge of a
 * real MainForm run by Shell.Run. Recording and update tests serve files from a local Web server,
 * whose Hits counter shows how often /live was opened and whose Cut counter drops open live
 * connections. Recording times are Unix milliseconds built by Now. Recordings and installers land
 * in real user folders (My Videos and the temp folder), so the recording tests remove what they
 * added at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace ObnoRix.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Unix milliseconds s seconds from now; a negative s gives the past, e.g. Now(-600) is ten
        /// minutes ago.
        /// </summary>
        static long Now(int s) { return DateTimeOffset.UtcNow.AddSeconds(s).ToUnixTimeMilliseconds(); }

        [Fact]
        public void MultiViewPlaysTwoTilesSideBySide()
        {
            Shell.Run((f, b) =>
            {
                // Reads MainForm's private tiles field by reflection; the list reference is kept,
                // so later asserts see what the form does to that list.
                var tiles = (List<KeyValuePair<Panel, Mpv>>)typeof(MainForm).GetField("tiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                // A request for 9 must give exactly mvMax() tiles, so a count above the limit is
                // capped.
                b.mvOpen(9);
                Assert.Equal(b.mvMax(), tiles.Count);
                b.mvOpen(2);
                Assert.Equal(2, tiles.Count);
                // One rectangle per tile in order; the second must become tile 1's panel bounds.
                b.mvLayout("[{\"x\":0,\"y\":0,\"w\":320,\"h\":240},{\"x\":320,\"y\":0,\"w\":320,\"h\":240}]");
                Assert.Equal(new Rectangle(320, 0, 320, 240), tiles[1].Key.Bounds);
                b.mvPlay(0, Path.Combine(Shell.Media, "a.mp4"));
                b.mvPlay(1, Path.Combine(Shell.Media, "b.mp4"));
                // Index 7 has no tile while two are open; the call must not throw, and both real
                // tiles must still pass 300 ms.
                b.mvPlay(7, Path.Combine(Shell.Media, "b.mp4"));
                Assert.True(Shell.Until(() => tiles.All(t => t.Value.Time > 300)));
                // Sound goes to one tile only: tile 1 unmuted, tile 0 muted.
                b.mvAudio(1);
                Assert.True(tiles[0].Value.GetMute() && !tiles[1].Value.GetMute());
                b.mvStop(0);
                Assert.Equal("NONE", tiles[0].Value.State);
                // Panels are copied out first because mvClose empties the tiles list; each must
                // then be disposed.
                var panels = tiles.Select(t => t.Key).ToList();
                b.mvClose();
                Assert.Empty(tiles);
                Assert.True(panels.All(p => p.IsDisposed));
            });
        }

        [Fact]
        public void RecordsALiveProgrammeAtItsTimeAndACatchUp()
        {
            using (var web = new Web(Shell.Media))
                Shell.Run((f, b) =>
                {
                    // Arguments: id, URL, title, start, end, meta JSON, catch-up flag; "1" means
                    // accepted. This live recording starts in 2 s and ends in 6 s.
                    Assert.Equal("1", b.recAdd("live", web.Root + "live", "Nieuws", Now(2).ToString(), Now(6).ToString(), "{\"ch\":1}", false));
                    // A catch-up whose window lies five to ten minutes in the past fetches a.mp4
                    // whole.
                    Assert.Equal("1", b.recAdd("cu", web.Root + "a.mp4", "Terug", Now(-600).ToString(), Now(-300).ToString(), "{}", true));
                    // The duplicate id is still answered "1", yet the list keeps the first meta
                    // {"ch":1}, so the first entry is not replaced.
                    Assert.Equal("1", b.recAdd("live", web.Root + "live", "Nieuws", "1", "2", "{}", false)); // already there
                    Assert.Contains("\"id\":\"live\",\"meta\":{\"ch\":1},\"status\":\"pending\",\"bytes\":0", b.recList());
                    // Exactly one connection to /live once the start time arrives.
                    Assert.True(Shell.Until(() => web.Hits == 1));
                    Shell.Until(() => false, 1000);
                    web.Cut++; // the connection drops: it is reopened until the programme ends
                    // Splitting on '}' leaves each record's status in one piece, so this counts
                    // finished records; both must finish within 15 s.
                    Assert.True(Shell.Until(() => b.recList().Split('}').Count(r => r.Contains("\"status\":\"done\"")) == 2, 15000), b.recList());
                    // Two or more hits shows the recorder reopened /live after Cut.
                    Assert.True(web.Hits >= 2);
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Drararia TV");
                    long live = new FileInfo(Path.Combine(dir, "live.ts")).Length;
                    Assert.True(live > 0);
                    // The record reports the file size and the path quoted by Mpv.Q.
                    Assert.Contains("\"bytes\":" + live + ",\"file\":" + Mpv.Q(Path.Combine(dir, "live.ts")), b.recList());
                    // The catch-up file must equal a.mp4 byte for byte even though it is saved
                    // with a .ts name.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Shell.Media, "a.mp4")), File.ReadAllBytes(Path.Combine(dir, "cu.ts")));
                    b.recRemove("live");
                    b.recRemove("cu");
                    // Removing a recording also deletes its file.
                    Assert.False(File.Exists(Path.Combine(dir, "live.ts")));
                    Assert.Equal("[]", b.recList());
                });
        }

        [Fact]
        public void AStoppedRecordingKeepsWhatItHasAndSurvivesARestart()
        {
            using (var web = new Web(Shell.Media))
                Shell.Run((f, b) =>
                {
                    Assert.Equal("1", b.recAdd("stop", web.Root + "live", "Film", Now(0).ToString(), Now(120).ToString(), "{}", false));
                    // Waits for status running with a byte count whose first digit is 1-9, so some
                    // data has been written.
                    Assert.True(Shell.Until(() => System.Text.RegularExpressions.Regex.IsMatch(b.recList(), "\"status\":\"running\",\"bytes\":[1-9]")));
                    b.recStop("stop");
                    // recStop ends the two-minute recording early and marks it done within 5 s.
                    Assert.True(Shell.Until(() => b.recList().Contains("\"status\":\"done\""), 5000), b.recList());
                    string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Drararia TV", "stop.ts");
                    long size = new FileInfo(file).Length;
                    Shell.Until(() => false, 500);
                    // Half a second later the size is unchanged, so writing really stopped.
                    Assert.Equal(size, new FileInfo(file).Length);
                    // A fresh Recorder must list exactly what the running form reports, so the
                    // list carries over to a new instance.
                    Assert.Equal(b.recList(), new Recorder().List());
                    b.recRemove("stop");
                });
        }

        [Fact]
        public void ABadRecordingIsRefused()
        {
            Shell.Run((f, b) =>
            {
                // Refused with "": empty id, empty URL, non-numeric start, and an end before the
                // start; afterwards the list stays empty.
                Assert.Equal("", b.recAdd("", "http://127.0.0.1:9/live", "t", "1", "2", "{}", false));
                Assert.Equal("", b.recAdd("r", "", "t", "1", "2", "{}", false));
                Assert.Equal("", b.recAdd("r", "http://127.0.0.1:9/live", "t", "morgen", "2", "{}", false));
                Assert.Equal("", b.recAdd("r", "http://127.0.0.1:9/live", "t", "2", "1", "{}", false));
                Assert.Equal("[]", b.recList());
            });
        }

        // The installer: a managed program served on 127.0.0.1, and its SHA-256.
        static string Installer(out string dir, out string sha)
        {
            // A new folder per call, so each test's web server serves only its own installer.
            dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string name = "setup-" + Guid.NewGuid().ToString("N") + ".exe";
            // The test assembly itself is the installer, copied under a random name so the copy in
            // the temp folder can be checked by name.
            File.Copy(typeof(JobTests).Assembly.Location, Path.Combine(dir, name));
            // Lowercase hex SHA-256 without dashes.
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(Path.Combine(dir, name)))).Replace("-", "").ToLowerInvariant();
            return name;
        }

        [Fact]
        public void UpdateStartsTheCheckedInstallerAndCloses()
        {
            string dir, sha, name = Installer(out dir, out sha);
            using (var web = new Web(dir))
                Shell.Run((f, b) =>
                {
                    // The hash is passed upper-cased, so a match must not depend on case; on
                    // success the form closes itself and the installer is left in the temp folder.
                    b.updStart(web.Root + name, sha.ToUpperInvariant());
                    Assert.True(Shell.Until(() => f.IsDisposed));
                    Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), name)));
                });
        }

        [Fact]
        public void UpdateWithAWrongHashOrNoFileStaysRunning()
        {
            string dir, sha, name = Installer(out dir, out sha);
            using (var web = new Web(dir))
                Shell.Run((f, b) =>
                {
                    // A hash that does not match the file, then a URL that returns 404; after each
                    // the form must keep running.
                    b.updStart(web.Root + name, new string('0', 64));
                    Shell.Until(() => false, 2000);
                    b.updStart(web.Root + "missing.exe", sha);
                    Shell.Until(() => false, 2000);
                    Assert.False(f.IsDisposed);
                    // Neither failed attempt may leave a file in the temp folder.
                    Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name)));
                    Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "missing.exe")));
                });
        }
    }
}
