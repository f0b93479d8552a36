/*
 * Keeps a list of scheduled recordings, reloads it from a tab-separated state file on
 * construction, and restarts every row still pending or running. Each recording gets a background
 * thread that waits for the start time, then keeps opening the stream URL and appending to a .ts
 * file until the end time, Stop or Remove. Rows with Cu set start at once and are fetched in a
 * single pass. Status goes from pending to running and then to done or failed. Save rewrites the
 * whole file after each change, and List turns the rows into JSON for the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ObnoRix {
	// Records a live channel's programme to the Videos folder at its time, as
	// Downloads stores VOD. Every recording has its own worker, so overlapping
	// programmes record side by side; rows persist in recordings.txt.
	internal sealed class Recorder {
		sealed class E {
			/// <summary>
			/// From and Until are Unix milliseconds, and Bytes is the size of the file so far.
			/// </summary>
			public string Id, Url, Title, Meta, File; public long Bytes, From, Until; public bool Cu; public string Status = "pending";
			/// <summary>
			/// Set and read across threads. Req lets Cancel abort a request that is blocked in a
			/// read.
			/// </summary>
			public volatile bool Cancel; public volatile HttpWebRequest Req;
		}
		readonly string state;
		readonly object lk = new object();
		readonly List<E> items = new List<E>();
		public string UserAgent = "DrarariaTV/1.0 (Windows)";

		public Recorder() {
			state = Downloads.StateFile("recordings.txt");
			Load();
			// Rows interrupted by a shutdown are resumed.
			lock (lk) foreach (E e in items) if (e.Status == "pending" || e.Status == "running") Begin(e);
		}

		static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
		static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }
		static bool Ms(string s, out long v) { return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }

		void Load() {
			try {
				if (!File.Exists(state)) return;
				foreach (string ln in File.ReadAllLines(state)) {
					string[] f = ln.Split('\t');
					long b, from, until;
					// Rows with fewer than ten fields or with bad numbers are skipped; text fields
					// are decoded with Downloads.U.
					if (f.Length < 10 || !Ms(f[6], out b) || !Ms(f[7], out from) || !Ms(f[8], out until)) continue;
					items.Add(new E { Id = Downloads.U(f[0]), Url = Downloads.U(f[1]), Title = Downloads.U(f[2]), Meta = Downloads.U(f[3]),
						Status = Downloads.U(f[4]), File = Downloads.U(f[5]), Bytes = b, From = from, Until = until, Cu = f[9] == "1" });
				}
			} catch {}
		}

		void Save() {
			try {
				StringBuilder sb = new StringBuilder();
				// The text is built under the lock, while the file is written outside it. The ten
				// fields follow the order Load reads.
				lock (lk) foreach (E e in items)
					sb.Append(string.Join("\t", new[] { Downloads.B(e.Id), Downloads.B(e.Url), Downloads.B(e.Title), Downloads.B(e.Meta),
						Downloads.B(e.Status), Downloads.B(e.File), N(e.Bytes), N(e.From), N(e.Until), e.Cu ? "1" : "0" })).Append('\n');
				Downloads.WriteState(state, sb.ToString());
			} catch { }
		}

		public string Add(string id, string url, string title, string from, string until, string meta, bool cu) {
			long f, u;
			// Invalid input returns "", for example an end time equal to the start. A duplicate id
			// returns "1" without adding anything.
			if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(url) || !Ms(from, out f) || !Ms(until, out u) || u <= f) return "";
			E e;
			lock (lk) {
				if (items.Exists(x => x.Id == id)) return "1";
				e = new E { Id = id, Url = url, Title = title ?? id, Meta = meta ?? "{}", From = f, Until = u, Cu = cu,
					File = Path.Combine(Downloads.Folder, Downloads.Safe(id) + ".ts") };
				items.Add(e);
			}
			Save(); Begin(e);
			return "1";
		}

		void Begin(E e) { new Thread(() => Run(e)) { IsBackground = true, Name = "Drararia recording" }.Start(); }

		void Run(E e) {
			while (!e.Cancel && !e.Cu && Now() < e.From) Thread.Sleep(250);
			if (e.Cu) Downloads.TryDelete(e.File); // an archive is fetched whole, from its start
			// Appending resumes after a restart, so the count starts from the size of the existing
			// file.
			e.Bytes = File.Exists(e.File) ? new FileInfo(e.File).Length : 0;
			lock (lk) e.Status = "running";
			Save();
			bool ok = false;
			for (;;) {
				// Stops on cancel or, for live rows, once Until has passed. A Cu row makes only
				// one attempt.
				if (e.Cancel || (!e.Cu && Now() >= e.Until)) break;
				try { Record(e); ok = true; } catch { }
				if (e.Cu) break;
				Thread.Sleep(1000); // connection dropped: reopen until the programme ends
			}
			bool removed;
			lock (lk) {
				removed = !items.Contains(e);
				// Done when some bytes were written and either a pass finished without error or
				// the row is live. A live row that failed later is still done if it recorded
				// earlier.
				e.Status = (ok || !e.Cu) && e.Bytes > 0 ? "done" : "failed";
			}
			// The row was taken out by Remove, and the file is deleted again because this worker
			// may have written to it after that delete.
			if (removed) Downloads.TryDelete(e.File);
			Save();
		}

		void Record(E e) {
			Directory.CreateDirectory(Downloads.Folder);
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(e.Url);
			r.UserAgent = UserAgent;
			r.AllowAutoRedirect = true;
			r.Timeout = 30000;
			r.ReadWriteTimeout = 10000;
			e.Req = r;
			// Req is stored before this check, so a Cancel that came just before the request
			// either aborts it or is seen here.
			if (e.Cancel) return;
			using (WebResponse w = r.GetResponse())
			using (Stream src = w.GetResponseStream())
			using (FileStream dst = new FileStream(e.File, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) {
				byte[] buf = new byte[65536];
				int n;
				// Ends on cancel, on the end time for live rows, or at the end of the stream.
				while (!e.Cancel && (e.Cu || Now() < e.Until) && (n = src.Read(buf, 0, buf.Length)) > 0) {
					dst.Write(buf, 0, n);
					e.Bytes += n;
				}
			}
		}

		public string List() {
			StringBuilder sb = new StringBuilder("[");
			lock (lk) {
				foreach (E e in items) {
					if (sb.Length > 1) sb.Append(',');
					string st = e.Status;
					if (st == "done" && !File.Exists(e.File)) st = "failed"; // removed from disk
					// Meta goes into the JSON unquoted, and only when it starts like an object.
					string meta = (e.Meta ?? "").TrimStart().StartsWith("{") ? e.Meta : "{}";
					sb.Append("{\"id\":").Append(Downloads.J(e.Id)).Append(",\"meta\":").Append(meta)
						.Append(",\"status\":").Append(Downloads.J(st)).Append(",\"bytes\":").Append(N(e.Bytes))
						.Append(",\"file\":").Append(Downloads.J(st == "done" ? e.File : ""))
						.Append(",\"from\":").Append(N(e.From)).Append(",\"until\":").Append(N(e.Until)).Append('}');
				}
			}
			return sb.Append(']').ToString();
		}

		// Ends a recording now; what it recorded stays.
		public void Stop(string id) {
			E e;
			lock (lk) e = items.Find(x => x.Id == id);
			if (e != null) Cancel(e);
		}

		static void Cancel(E e) {
			e.Cancel = true;
			try { e.Req?.Abort(); } catch { }
		}

		public void Remove(string id) {
			E e;
			lock (lk) {
				e = items.Find(x => x.Id == id);
				if (e == null) return;
				items.Remove(e);
			}
			Cancel(e);
			Downloads.TryDelete(e.File);
			Save();
		}
	}
}
