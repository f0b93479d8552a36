/*
 * Serves one WebVTT subtitle text over HTTP from a TCP listener bound to a chosen local address on
 * a system-assigned port. Publish replaces the text and issues a new random path, rebinding only
 * when the address changes. Loop hands each accepted connection to the thread pool, and Serve
 * answers the path current at that moment with the text, and any other path with 404. OPTIONS
 * requests get 200 with CORS headers and an empty body.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObnoRix {
	// Serves an external subtitle file over the LAN at a random path. One
	// listener, bound to the local address the caller names.
	internal sealed class SubServer {
		TcpListener listener;
		IPAddress boundIp;
		volatile string path;
		volatile string body;

		public string Publish(string vtt, IPAddress ip) {
			if (ip == null) return null;
			try {
				// The listener and its thread are kept across calls for the same address; each
				// call only changes the text and path, so earlier URLs begin returning 404.
				if (listener == null || !ip.Equals(boundIp)) {
					Stop();
					listener = new TcpListener(ip, 0);
					listener.Start();
					boundIp = ip;
					new Thread(Loop) { IsBackground = true, Name = "cast-subs" }.Start();
				}
				body = vtt;
				path = "/" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".vtt";
				return "http://" + ip + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
			} catch {
				return null;
			}
		}

		void Loop() {
			// Keeps its own reference, and ends when Stop closes the listener and AcceptTcpClient
			// throws.
			TcpListener l = listener;
			for (;;) {
				TcpClient c;
				try {
					c = l.AcceptTcpClient();
				} catch { break; }
				ThreadPool.QueueUserWorkItem(_ => Serve(c));
			}
		}

		void Serve(TcpClient c) {
			using (c) {
				try {
					c.ReceiveTimeout = 5000;
					NetworkStream s = c.GetStream();
					byte[] buf = new byte[4096];
					int n = s.Read(buf, 0, buf.Length);
					// Only the request line from the first read is examined: its method and path.
					string[] line = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n)).Split('\n')[0].Split(' ');
					bool options = line.Length > 0 && line[0] == "OPTIONS";
					bool ok = line.Length > 1 && line[1] == path && body != null;
					byte[] payload = ok && !options ? Encoding.UTF8.GetBytes(body) : new byte[0];
					string head = (ok || options ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
						"\r\nContent-Type: text/vtt; charset=utf-8" +
						"\r\nAccess-Control-Allow-Origin: *" +
						"\r\nAccess-Control-Allow-Headers: *" +
						"\r\nContent-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n";
					byte[] h = Encoding.ASCII.GetBytes(head);
					s.Write(h, 0, h.Length);
					s.Write(payload, 0, payload.Length);
				} catch {}
			}
		}

		public void Stop() {
			try {
				if (listener != null) listener.Stop();
			} catch {}
			listener = null;
		}
	}
}
