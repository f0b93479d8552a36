/*
 * Keeps a persisted queue of video downloads and fetches them one at a time on a background
 * thread. Start adds an entry and calls Kick, which starts Run only if no worker exists; Run
 * claims each "pending" entry under lk, calls Download, retries with growing pauses, and saves the
 * queue. Entries move through "pending", "running", "done" and "failed". The queue is written to
 * downloads.txt by Save and read back by Load. Remove and List share the same lock, and Remove
 * stops an active transfer through cancelCurrent, which Download checks after every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ObnoRix {
	// Downloads VOD to the Videos folder so libraries are watchable
	// without a connection. One worker at a time; resumes via HTTP Range
	// (the .part file outlives a restart), so "paused" needs no state of its own.
	internal sealed class Downloads {
		/// <summary>
		/// One queue entry: Bytes is the count received so far, Total the expected size or 0 when
		/// unknown, T the creation time in Unix milliseconds, and File the final path, with ".part"
		/// appended while incomplete.
		/// </summary>
		sealed class E { public string Id, Url, Ext, Title, Meta, File; public long Bytes, Total, T; public string Status = "pending"; }
		readonly string dir, state;
		readonly object lk = new object();
		readonly List<E> items = new List<E>();
		Thread worker;
		E current;
		/// <summary>
		/// Set by Remove and by nothing else, and cleared in Run each time a new entry is claimed;
		/// it is read outside the lock, hence volatile.
		/// </summary>
		volatile bool cancelCurrent;
		public string UserAgent = "DrarariaTV/1.0 (Windows)";

		// Shared with Recorder: the Videos folder and the state files beside downloads.txt.
		internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), Program.AppName);
		internal static string StateFile(string name) {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.DataName, name);
		}

		public Downloads() {
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			dir = Folder;
			state = StateFile("downloads.txt");
			Load();
			// A worker that died must not leave a row stuck "running" forever.
			lock (lk) foreach (E e in items) if (e.Status == "running") e.Status = "pending";
			Kick();
		}

		// Base64 keeps titles safe in the tab-separated state line.
		internal static string B(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
		internal static string U(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
		/// <summary>
		/// Replaces every character other than a letter, digit, '-', '_' or '.' with '_' and cuts
		/// the result to 80 characters, so "a b/c" becomes "a_b_c".
		/// </summary>
		internal static string Safe(string s) {
			StringBuilder sb = new StringBuilder();
			foreach (char c in s ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
			string r = sb.ToString();
			return r.Length > 80 ? r.Substring(0, 80) : r;
		}

		internal static string J(string s) {
			StringBuilder o = new StringBuilder("\"");
			foreach (char c in s ?? "") {
				if (c == '"' || c == '\\') o.Append('\\').Append(c);
				else if (c < 32) o.Append("\\u" + ((int)c).ToString("x4"));
				else o.Append(c);
			}
			return o.Append('"').ToString();
		}

		void Load() {
			try {
				if (!File.Exists(state)) return;
				foreach (string ln in File.ReadAllLines(state)) {
					string[] f = ln.Split('\t');
					// Lines with fewer than ten fields are skipped, and any parse error ends
					// loading, keeping only the entries read before it.
					if (f.Length < 10) continue;
					items.Add(new E { Id = U(f[0]), Url = U(f[1]), Ext = U(f[2]), Title = U(f[3]), Meta = U(f[4]),
						Status = U(f[5]), File = U(f[6]),
						Bytes = long.Parse(f[7], CultureInfo.InvariantCulture),
						Total = long.Parse(f[8], CultureInfo.InvariantCulture),
						T = long.Parse(f[9], CultureInfo.InvariantCulture) });
				}
			} catch {}
		}

		void Save() {
			try {
				StringBuilder sb = new StringBuilder();
				lock (lk) foreach (E e in items)
					sb.Append(string.Join("\t", new[] { B(e.Id), B(e.Url), B(e.Ext), B(e.Title), B(e.Meta),
						B(e.Status), B(e.File), e.Bytes.ToString(CultureInfo.InvariantCulture),
						e.Total.ToString(CultureInfo.InvariantCulture),
						e.T.ToString(CultureInfo.InvariantCulture) })).Append('\n');
				// Saving never throws; a failed write leaves the previous file in place.
				WriteState(state, sb.ToString());
			} catch { }
		}

		/// <summary>
		/// Writes to a .tmp file first, and deletes the old file before the move because File.Move
		/// fails when the target exists.
		/// </summary>
		internal static void WriteState(string state, string text) {
			Directory.CreateDirectory(Path.GetDirectoryName(state));
			File.WriteAllText(state + ".tmp", text);
			if (File.Exists(state)) File.Delete(state);
			File.Move(state + ".tmp", state);
		}

		public string Start(string id, string url, string ext, string title, string meta) {
			if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(url)) return "";
			lock (lk) {
				// A duplicate id also reports "1" and queues nothing; only a missing id or url
				// gives "".
				if (items.Exists(x => x.Id == id)) return "1";
				// Accepts an extension of 2 to 5 characters that Safe leaves unchanged,
				// lowercased, so "M3U8" becomes "m3u8", while "mp4?x" falls back to "mp4".
				string e = ext != null && ext.Length >= 2 && ext.Length <= 5 && Safe(ext) == ext ? ext.ToLowerInvariant() : "mp4";
				items.Add(new E { Id = id, Url = url, Ext = e, Title = title ?? id, Meta = meta ?? "{}",
					File = Path.Combine(dir, Safe(id) + "." + e),
					T = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
			}
			Save(); Kick();
			return "1";
		}

		void Kick() {
			lock (lk) {
				// Run clears worker under this same lock when it finds nothing pending, so a Start
				// arriving afterwards starts a fresh thread.
				if (worker != null) return;
				worker = new Thread(Run) { IsBackground = true, Name = "Drararia downloads" };
				worker.Start();
			}
		}

		void Run() {
			for (;;) {
				E e;
				lock (lk) {
					e = items.Find(x => x.Status == "pending");
					if (e == null) { worker = null; break; }
					e.Status = "running";
					current = e;
					cancelCurrent = false;
				}
				// Counts consecutive failed attempts that received no bytes. After three failures
				// the waits are 5, 10 and 15 seconds, and the fourth failure marks the entry
				// "failed". Any attempt that added bytes resets the count.
				int stalls = 0;
				for (;;) {
					long before = e.Bytes;
					try { Download(e); break; }
					catch {
						// Cancellation surfaces as an exception from Download, so it is checked
						// first, and again after the sleep, so a removed entry is not retried.
						if (cancelCurrent) { TryDelete(e.File + ".part"); break; }
						if (e.Bytes > before) stalls = 0;
						// The entry may already be gone through Remove, so it is only marked when
						// still queued.
						if (++stalls >= 4) { lock (lk) { if (items.Contains(e) && e.Status != "done") e.Status = "failed"; } break; }
						Thread.Sleep(5000 * stalls);
						if (cancelCurrent) { TryDelete(e.File + ".part"); break; }
					}
				}
				lock (lk) current = null;
				Save();
			}
		}

		void Download(E e) {
			Directory.CreateDirectory(dir);
			string tmp = e.File + ".part";
			long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(e.Url);
			r.UserAgent = UserAgent;
			r.AllowAutoRedirect = true;
			r.Timeout = 30000;
			r.ReadWriteTimeout = 60000;
			// Resumes from the .part length with an open-ended Range header.
			if (have > 0) r.AddRange(have);
			using (HttpWebResponse w = (HttpWebResponse)r.GetResponse()) {
				bool partial = w.StatusCode == HttpStatusCode.PartialContent;
				// A 200 instead of 206 carries the whole file, so the count restarts and the .part
				// file is opened with FileMode.Create rather than appended to.
				if (!partial) have = 0; // server ignored the range — start over
				long rest = w.ContentLength;
				// ContentLength is -1 when the server does not send it, which leaves Total at 0,
				// so completion cannot be checked against a size.
				e.Total = rest > 0 ? have + rest : 0;
				e.Bytes = have;
				long saved = Environment.TickCount;
				using (Stream src = w.GetResponseStream())
				using (FileStream dst = new FileStream(tmp, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) {
					byte[] buf = new byte[65536];
					int n;
					while ((n = src.Read(buf, 0, buf.Length)) > 0) {
						if (cancelCurrent) throw new OperationCanceledException();
						dst.Write(buf, 0, n);
						e.Bytes += n;
						// Saves progress about every 15 seconds so a restart resumes from a recent
						// count.
						if (Environment.TickCount - saved > 15000) { saved = Environment.TickCount; Save(); }
					}
				}
			}
			// A short body throws, which sends Run into its retry path, and the next attempt
			// resumes with a Range request.
			if (e.Total > 0 && e.Bytes < e.Total) throw new IOException("onvolledig");
			TryDelete(e.File);
			File.Move(tmp, e.File);
			if (e.Total <= 0) e.Total = e.Bytes;
			lock (lk) e.Status = "done";
		}

		internal static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

		public string List() {
			StringBuilder sb = new StringBuilder("[");
			lock (lk) {
				bool first = true;
				foreach (E e in items) {
					if (!first) sb.Append(',');
					first = false;
					string st = e.Status;
					// The status reported for the UI only; the stored entry stays "done".
					if (st == "done" && !File.Exists(e.File)) st = "failed"; // removed from disk
					// Meta is inserted as raw JSON when it starts with '{', and is replaced by an
					// empty object otherwise.
					string meta = (e.Meta ?? "").TrimStart().StartsWith("{") ? e.Meta : "{}";
					sb.Append("{\"id\":").Append(J(e.Id)).Append(",\"meta\":").Append(meta)
						.Append(",\"status\":").Append(J(st))
						.Append(",\"bytes\":").Append(e.Bytes.ToString(CultureInfo.InvariantCulture))
						.Append(",\"total\":").Append(e.Total.ToString(CultureInfo.InvariantCulture))
						.Append(",\"file\":").Append(J(st == "done" ? e.File : ""))
						.Append(",\"t\":").Append(e.T.ToString(CultureInfo.InvariantCulture)).Append('}');
				}
			}
			return sb.Append(']').ToString();
		}

		public void Remove(string id) {
			E e;
			lock (lk) {
				e = items.Find(x => x.Id == id);
				if (e == null) return;
				// The worker notices the flag at its next read and deletes the .part file itself.
				if (e == current) cancelCurrent = true;
				items.Remove(e);
			}
			TryDelete(e.File);
			TryDelete(e.File + ".part");
			Save();
		}
	}
}
