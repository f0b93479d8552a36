/*
 * Test harness: runs the real MainForm on its own STA thread, pumps its messages while polling,
 * finds free ports, builds the test media once with ffmpeg, and serves folders over HTTP. Run
 * blocks the calling test until the job ends and rethrows the job's exception there with its
 * original stack. Until calls Application.DoEvents, so it belongs on the form's thread inside a
 * job. Parallel test runs are turned off for the whole assembly, so only one form runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoRix.Tests
{
    // The program's own MainForm on a UI thread of its own, and the Bridge it hands the page.
    static class Shell
    {
        public static void Run(Action<MainForm, Bridge> job)
        {
            Exception err = null;
            // The form and its WebBrowser need an STA thread; the job runs on this same thread.
            var t = new Thread(() =>
            {
                var f = new MainForm();
                try
                {
                    f.Show();
                    // Waits up to 5 s for the player; the result is not checked, so the job starts
                    // even if it never appears.
                    Until(() => f.Player != null, 5000);
                    // The bridge is the ObjectForScripting of the form's WebBrowser; Single throws
                    // unless there is exactly one.
                    job(f, (Bridge)f.Controls.OfType<WebBrowser>().Single().ObjectForScripting);
                }
                catch (Exception e) { err = e; }
                finally { if (!f.IsDisposed) f.Close(); }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // Capture and Throw keep the job's original stack trace.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        // Pumps the UI thread until ok() holds or ms have passed.
        public static bool Until(Func<bool> ok, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            // Pumps and sleeps 50 ms per round; ok() is checked once more after the deadline, so
            // Until(() => false, ms) acts as a pumping pause.
            while (!ok() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(50); }
            return ok();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and released for the caller
            // to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        // Test media made once with ffmpeg: a.mp4 (3 s, sound, a Dutch subtitle track), b.mp4 (3 s).
        static readonly Lazy<string> media = new Lazy<string>(() =>
        {
            // One folder per test run, built on the first Media access and shared by every later
            // test.
            string d = Path.Combine(Path.GetTempPath(), "obnorix-media-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "s.vtt"), "WEBVTT\n\n00:00:00.000 --> 00:00:02.000\nHallo\n");
            Ffmpeg(d, "-f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -i s.vtt -map 0 -map 1 -map 2 -t 3 -c:v libx264 -pix_fmt yuv420p -c:a aac -c:s mov_text -metadata:s:s:0 language=nld -movflags +faststart a.mp4");
            Ffmpeg(d, "-f lavfi -i smptebars=size=160x120:rate=25 -t 3 -c:v libx264 -pix_fmt yuv420p -movflags +faststart b.mp4");
            return d;
        });
        public static string Media { get { return media.Value; } }

        static void Ffmpeg(string dir, string args)
        {
            // -y overwrites existing outputs and -v error limits output to errors; a non-zero exit
            // fails the test.
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    // HTTP on 127.0.0.1: the files of a folder, 404 for the rest, and /live, a stream that keeps
    // sending until the client leaves (or `Cut` drops every open one).
    sealed class Web : IDisposable
    {
        readonly HttpListener l = new HttpListener();
        readonly string dir;
        public readonly string Root;
        /// <summary>
        /// Volatile because pool threads write them while the test thread reads them.
        /// </summary>
        public volatile int Cut, Hits;
        public volatile string Agent;

        public Web(string folder)
        {
            dir = folder;
            Root = "http://127.0.0.1:" + Shell.FreePort() + "/";
            l.Prefixes.Add(Root);
            l.Start();
            // Each request is served on the thread pool; Dispose closes the listener, which makes
            // GetContext throw and ends this loop silently.
            new Thread(() => { try { for (;;) { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } } catch { } }) { IsBackground = true }.Start();
        }

        void Serve(HttpListenerContext c)
        {
            try
            {
                // The URL path is mapped to a file in the served folder.
                string f = Path.Combine(dir, c.Request.Url.AbsolutePath.TrimStart('/'));
                Agent = c.Request.UserAgent;
                if (c.Request.Url.AbsolutePath == "/live")
                {
                    // Snapshot of Cut: incrementing Cut ends every open /live loop, each writing
                    // 18800 bytes every 100 ms.
                    int cut = Cut;
                    Hits++;
                    byte[] b = new byte[18800];
                    while (cut == Cut) { c.Response.OutputStream.Write(b, 0, b.Length); Thread.Sleep(100); }
                    // Abort drops the connection without a normal end, as a broken stream would.
                    c.Response.Abort();
                    return;
                }
                if (!File.Exists(f)) c.Response.StatusCode = 404;
                else { byte[] b = File.ReadAllBytes(f); c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                c.Response.Close();
            }
            catch { }
        }

        public void Dispose() { l.Close(); }
    }
}
