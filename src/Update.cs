/*
 * Runs one update at a time, guarded by busy. A background thread downloads the installer to the
 * temp folder, reports progress in whole percent, and compares the file's SHA-256 with the
 * expected value. On a match it reports ready, starts the installer and calls exit. Any exception
 * reports an error and deletes the downloaded file, and finally clears busy so that a later
 * attempt can start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ObnoRix {
	// Self-update: fetches the installer the page names, checks its SHA-256,
	// starts it and closes the shell so the installer can replace it.
	internal static class Update {
		static int busy;

		public static void Start(string u, string sha, Action<string, string> report, Action exit) {
			// Exchange returns the previous value, so a second call made while busy returns at
			// once.
			if (Interlocked.Exchange(ref busy, 1) == 1) return;
			new Thread(() => {
				string file = null;
				try {
					ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
					file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(u).LocalPath));
					HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
					r.Timeout = 30000;
					r.ReadWriteTimeout = 60000;
					using (HttpWebResponse w = (HttpWebResponse)r.GetResponse())
					using (Stream src = w.GetResponseStream())
					using (FileStream dst = new FileStream(file, FileMode.Create, FileAccess.Write)) {
						byte[] buf = new byte[65536];
						long got = 0;
						int n, shown = -1;
						while ((n = src.Read(buf, 0, buf.Length)) > 0) {
							dst.Write(buf, 0, n);
							got += n;
							// Percent is 0 when the length is unknown; 32768 of 131072 bytes gives
							// 25. Progress is reported only when the number changes.
							int pct = w.ContentLength > 0 ? (int)(got * 100 / w.ContentLength) : 0;
							if (pct != shown) { shown = pct; report("progress", pct.ToString()); }
						}
					}
					string hash;
					using (SHA256 h = SHA256.Create())
					using (FileStream f = File.OpenRead(file)) hash = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "");
					if (!string.Equals(hash, (sha ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 klopt niet");
					report("ready", "");
					Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
					exit();
				} catch (Exception ex) {
					report("error", ex.Message);
					if (file != null) Downloads.TryDelete(file);
				} finally {
					busy = 0;
				}
			}) { IsBackground = true, Name = "Drararia update" }.Start();
		}
	}
}
