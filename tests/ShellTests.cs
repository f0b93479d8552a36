/*
 * Checks the bridge's playback, picture and sound, downloads, licensing, trial, links, clipboard
 * and exit against a real MainForm. Each test runs its job through Shell.Run and polls with
 * Shell.Until because player state changes asynchronously. The trial test writes a start eight
 * days back into the current user's registry and restores a fresh start in a finally block, so
 * later tests begin with a new trial.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObnoRix.Tests
{
    public class ShellTests
    {
        [Fact]
        public void StartsAndPlaysAFileAndAnHttpStream()
        {
            using (var web = new Web(Shell.Media))
                Shell.Run((f, b) =>
                {
                    Assert.Equal("Drararia TV", f.Text);
                    b.setUserAgent("DrarariaTest/1.0");
                    // The same checks run for a local path and for the HTTP URL of the same file.
                    foreach (string u in new[] { Path.Combine(Shell.Media, "a.mp4"), web.Root + "a.mp4" })
                    {
                        b.open(u);
                        b.prepare();
                        Assert.True(Shell.Until(() => b.getState() == "READY" && b.getDuration() > 0), u);
                        // Duration is in milliseconds, so the 3 s file must report 2900 to 3100.
                        Assert.InRange(b.getDuration(), 2900, 3100);
                        Assert.Contains("\"type\":\"TEXT\"", b.getTracks());
                        b.play();
                        Assert.True(Shell.Until(() => b.getTime() > 300));
                        Assert.Equal("PLAYING", b.getState());
                        b.pause();
                        Assert.True(Shell.Until(() => b.getState() == "PAUSED"));
                        b.seek(2000);
                        Assert.True(Shell.Until(() => b.getTime() >= 1900));
                        // Selects text track 2 and enables subtitles; the nld tag shows escaped
                        // because it sits inside a JSON string in the streams report.
                        b.selectTrack("TEXT", 2);
                        b.setSubs(true);
                        Assert.True(Shell.Until(() => b.getCurrentStreams().Contains("\"track_lang\\\":\\\"nld\\\"")));
                        b.stop();
                        Assert.Equal("NONE", b.getState());
                    }
                    // Agent holds the last request's user agent, so setUserAgent reached the HTTP
                    // fetch.
                    Assert.Equal("DrarariaTest/1.0", web.Agent);
                });
        }

        [Fact]
        public void PictureAndSoundFollowThePage()
        {
            Shell.Run((f, b) =>
            {
                b.setVolume(0.4);
                // Compared to two decimal places.
                Assert.Equal(0.4, b.getVolume(), 2);
                b.toggleMute();
                Assert.True(b.getMute());
                b.toggleMute();
                Assert.False(b.getMute());
                b.toggleFullscreen();
                Assert.True(Shell.Until(() => b.isFullscreen() && f.FormBorderStyle == FormBorderStyle.None)); // no window manager under Xvfb: X keeps its size
                b.toggleFullscreen();
                Assert.True(Shell.Until(() => !b.isFullscreen() && f.FormBorderStyle == FormBorderStyle.Sizable));
                var page = f.Controls.OfType<WebBrowser>().Single();
                b.setPlaying(true);
                // Child index 0 is the front-most control, so playing moves the page behind the
                // video panel and stopping brings it back.
                Assert.NotEqual(0, f.Controls.GetChildIndex(page)); // the video panel is in front
                b.setPlaying(false);
                Assert.Equal(0, f.Controls.GetChildIndex(page));
            });
        }

        [Fact]
        public void DownloadsLandInVideosAndABadOneFails()
        {
            using (var web = new Web(Shell.Media))
                Shell.Run((f, b) =>
                {
                    // An empty URL is refused with "", while accepted downloads return "1".
                    Assert.Equal("", b.dlStart("x", "", "mp4", "t", "{}"));
                    Assert.Equal("1", b.dlStart("a", web.Root + "a.mp4", "mp4", "A", "{\"n\":1}"));
                    Assert.Equal("1", b.dlStart("gone", web.Root + "gone.mp4", "mp4", "Gone", "{}"));
                    // gone.mp4 gets a 404 and must end as failed within 60 s.
                    Assert.True(Shell.Until(() => b.dlList().Contains("\"status\":\"failed\""), 60000), b.dlList());
                    string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Drararia TV", "a.mp4");
                    long size = new FileInfo(Path.Combine(Shell.Media, "a.mp4")).Length;
                    // When done, bytes and total both equal the source file's size.
                    Assert.Contains("{\"id\":\"a\",\"meta\":{\"n\":1},\"status\":\"done\",\"bytes\":" + size + ",\"total\":" + size, b.dlList());
                    Assert.Equal(size, new FileInfo(file).Length);
                    b.dlRemove("a");
                    b.dlRemove("gone");
                    Assert.False(File.Exists(file));
                    Assert.Equal("[]", b.dlList());
                });
        }

        [Fact]
        public void LicenceShowsTheTrialAndRefusesAForgedToken()
        {
            Shell.Run((f, b) =>
            {
                // A fresh install reports unlicensed, 7 trial days and a code of three groups of
                // four word characters.
                Match m = Regex.Match(b.licStatus(), "^\\{\"public\":true,\"licensed\":false,\"days\":7,\"code\":\"(\\w{4}-\\w{4}-\\w{4})\"\\}$");
                Assert.True(m.Success, b.licStatus());
                // Payload: version tag, the code without dashes and the current Unix seconds,
                // Base64 without padding.
                string payload = Convert.ToBase64String(Encoding.ASCII.GetBytes("TVL1|" + m.Groups[1].Value.Replace("-", "") + "|" +
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds())).TrimEnd('=');
                string forged = "TVL1." + payload + ".k." + Convert.ToBase64String(new byte[64]).TrimEnd('=');
                // The token's signature was not made by any key, so activation and, with the
                // prefix swapped, revocation must both fail and no token is kept.
                Assert.False(b.licActivate(forged));
                Assert.False(b.licRevoke(forged.Replace("TVL1", "TVR1")));
                Assert.Equal("", b.licToken());
                Assert.Contains("\"licensed\":false", b.licStatus());
            });
        }

        static void TrialStart(DateTimeOffset t)
        {
            // Stores the trial start as Unix milliseconds in invariant culture.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ObnoRix\Licentie"))
                k.SetValue("start", t.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
        }

        [Fact]
        public void AnEndedTrialRefusesPlaybackAndRecording()
        {
            // Eight days back is past the 7-day trial, so status reports zero days.
            TrialStart(DateTimeOffset.UtcNow.AddDays(-8));
            try
            {
                Shell.Run((f, b) =>
                {
                    Assert.Contains("\"days\":0", b.licStatus());
                    b.open(Path.Combine(Shell.Media, "a.mp4"));
                    b.prepare();
                    // After a 1.5 s pause the state is still NONE: prepare was refused.
                    Shell.Until(() => false, 1500);
                    Assert.Equal("NONE", b.getState());
                    Assert.Equal("", b.recAdd("late", "http://127.0.0.1:9/live", "t", "0", "1", "{}", true));
                });
            }
            finally { TrialStart(DateTimeOffset.UtcNow); }
        }

        [Fact]
        public void ExitClosesTheWindowAndOnlyHttpsLinksOpen()
        {
            Shell.Run((f, b) =>
            {
                // Only https links open: an http URL and null both return false.
                Assert.False(b.openUrl("http://127.0.0.1/"));
                Assert.False(b.openUrl(null));
                // Clipboard access needs an STA thread, which Run provides.
                Clipboard.SetText("geplakt");
                Assert.Equal("geplakt", b.clipText());
                // exit disposes the form itself, so Run's finally skips Close.
                b.exit();
                Assert.True(Shell.Until(() => f.IsDisposed));
            });
        }
    }
}
