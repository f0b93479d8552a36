/*
 * Drives the cast functions of the page bridge against a Python device script started for each
 * test, and checks the frame codec directly. A Device launches the script on a free loopback port,
 * gathers its stdout in a locked buffer and waits for its startup banner. The bridge calls run
 * inside Shell.Run on the form's UI thread, and every asynchronous result is polled with
 * Shell.Until. Disposing a Device kills the script, and the disconnect test does this early to
 * make the device drop its connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Xunit;

namespace ObnoRix.Tests
{
    public class CastTests
    {
        // The Chromecast stand-in (stubs/chromecast.py) on a port of its own; what it prints is kept.
        sealed class Device : IDisposable
        {
            /// <summary>
            /// "cc" plus the first 8 hex digits of a new GUID, so each test's device can be told
            /// apart in the scanned device list.
            /// </summary>
            public readonly string Id = "cc" + Guid.NewGuid().ToString("N").Substring(0, 8);
            readonly Process p;
            /// <summary>
            /// Locked on itself because OutputDataReceived fires on a pool thread while Said is
            /// read from the UI thread.
            /// </summary>
            readonly StringBuilder said = new StringBuilder();
            public Device()
            {
                // mDNS must not leave this machine: only inside a namespace whose sole interface is loopback (tests/run).
                Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback), "run the cast tests through tests/run");
                // Walks up from the test binary's folder until one holds the script; if no
                // ancestor does, dir becomes null and Path.Combine throws.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "chromecast.py"))) dir = Path.GetDirectoryName(dir);
                // -u makes Python's stdout unbuffered so lines arrive as printed; the arguments
                // are display name, id and port.
                p = Process.Start(new ProcessStartInfo("python3", "-u stubs/chromecast.py \"Test TV\" " + Id + " " + Shell.FreePort())
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
                // At end of stream e.Data is null, which appends only a line break.
                p.OutputDataReceived += (s, e) => { lock (said) said.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                // The constructor fails the test unless the banner shows within Until's default 10
                // s.
                Assert.True(Shell.Until(() => Said.Contains("chromecast stand-in")));
            }
            public string Said { get { lock (said) return said.ToString(); } }
            /// <summary>
            /// Kill throws once the process has exited, so the second Dispose (the early one plus
            /// the using block) is swallowed here.
            /// </summary>
            public void Dispose() { try { p.Kill(); } catch { } }
        }

        [Fact]
        public void CastsAServedFileToTheDevice()
        {
            using (var web = new Web(Shell.Media))
            using (var dev = new Device())
                Shell.Run((f, b) =>
                {
                    b.castScan(true);
                    // Scanning is asynchronous, so the list is polled until this device's exact
                    // JSON entry appears; on failure the message shows the whole list.
                    Assert.True(Shell.Until(() => b.castDevices().Contains("{\"id\":\"" + dev.Id + "\",\"name\":\"Test TV\"}")), b.castDevices());
                    b.castConnect("unknown");
                    // Until with a condition that never holds just pumps for 1000 ms, giving a
                    // connect to the unknown id time to go wrong before the check.
                    Shell.Until(() => false, 1000);
                    Assert.False(b.castConnected());
                    b.castConnect(dev.Id);
                    Assert.True(Shell.Until(() => b.castConnected()));
                    Assert.Equal("Test TV", b.castDevice());
                    b.castLoad(web.Root + "a.mp4", "A", "", "", false, 0);
                    Assert.True(Shell.Until(() => b.castState() == "PLAYING"));
                    // Zero decimal places: any duration that rounds to 3000 ms (the 3 s a.mp4)
                    // passes.
                    Assert.Equal(3000, b.castDuration(), 0);
                    Assert.True(Shell.Until(() => b.castTime() > 500));
                    b.castPause();
                    Assert.True(Shell.Until(() => b.castState() == "PAUSED"));
                    b.castSeek(1000);
                    Assert.True(Shell.Until(() => b.castTime() == 1000));
                    b.castSetVolume(0.25);
                    Assert.True(Shell.Until(() => b.castGetVolume() == 0.25));
                    // Sends WebVTT text, language, font scale and edge style; the script prints
                    // the cue and the style it received, which the next two asserts find in its
                    // output.
                    b.castSubs("WEBVTT\n\n00:00:01.000 --> 00:00:02.000\nHallo tv\n", "nl", "1.5", "outline");
                    Assert.True(Shell.Until(() => dev.Said.Contains("cue [nl]: 00:00:01.000 --> 00:00:02.000 | Hallo tv")), dev.Said);
                    Assert.Contains("'fontScale': 1.5, 'edgeType': 'OUTLINE'", dev.Said);
                    b.castStop();
                    Assert.True(Shell.Until(() => b.castState() == "NONE"));
                    b.castDisconnect();
                    // Checked without polling, so after castDisconnect returns the flag already
                    // reads false.
                    Assert.False(b.castConnected());
                    b.castScan(false);
                });
        }

        [Fact]
        public void ADeviceThatClosesTheConnectionDisconnects()
        {
            using (var dev = new Device())
                Shell.Run((f, b) =>
                {
                    b.castScan(true);
                    Assert.True(Shell.Until(() => b.castDevices().Contains(dev.Id)));
                    b.castConnect(dev.Id);
                    Assert.True(Shell.Until(() => b.castConnected()));
                    // Killing the script closes its socket, and the bridge must notice on its own,
                    // clearing both the connected flag and the device name.
                    dev.Dispose();
                    Assert.True(Shell.Until(() => !b.castConnected() && b.castDevice() == ""));
                    b.castScan(false);
                });
        }

        [Fact]
        public void FramesAreWrittenAndReadAsCastV2()
        {
            // Compared with a fixed expected byte sequence for one-letter fields and an empty JSON
            // object.
            byte[] f = Cast.Frame("s", "d", "n", "{}");
            Assert.Equal(new byte[] { 0, 0, 0, 17, 0x08, 0, 0x12, 1, (byte)'s', 0x1a, 1, (byte)'d', 0x22, 1, (byte)'n', 0x28, 0, 0x32, 2, (byte)'{', (byte)'}' }, f);
            string big = new string('x', 300); // a length of two varint bytes
            // Round trip: Read returns the four strings in the order Frame takes them.
            Assert.Equal(new[] { "sender-0", "receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", big },
                Cast.Read(new MemoryStream(Cast.Frame("sender-0", "receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", big))));
            // a device's frame may hold fields in any order and a binary payload (field 7), which is skipped
            byte[] dev = { 0, 0, 0, 13, 0x3a, 2, 1, 2, 0x32, 2, (byte)'{', (byte)'}', 0x08, 0, 0x12, 1, (byte)'r' };
            // Fields not present in the frame come back as null.
            Assert.Equal(new[] { "r", null, null, "{}" }, Cast.Read(new MemoryStream(dev)));
            // A stream cut after the frame's first 10 bytes must make Read throw rather than
            // return a partial result.
            Assert.Throws<EndOfStreamException>(() => Cast.Read(new MemoryStream(f, 0, 10)));
        }
    }
}
