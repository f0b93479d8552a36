/*
 * Derives a per-machine device code and checks signed license tokens stored under the current
 * user's registry key. The code comes from a SHA-256 hash of the machine GUID, or of a stored
 * random GUID when that is missing, turned into 11 base-32 characters plus a check character. A
 * token counts only when an ECDSA P-256 signature over its payload verifies and the payload names
 * this device code. Without a fresh token, a seven-day trial tracked by the registry values
 * "start" and "seen" decides Allowed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace ObnoRix {
	// Device-code side.
	internal static class LicenseCore {
		const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford: no I L O U

		/// <summary>
		/// Takes bits from the front of b, five per character, loading a byte whenever fewer than
		/// five remain. Eleven characters use 55 bits, which is seven bytes of the hash.
		/// </summary>
		static string Base32(byte[] b, int chars) {
			StringBuilder sb = new StringBuilder();
			int buffer = 0, bits = 0, i = 0;
			while (sb.Length < chars) {
				if (bits < 5) { buffer = (buffer << 8) | b[i++]; bits += 8; }
				sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
				bits -= 5;
				buffer &= (1 << bits) - 1;
			}
			return sb.ToString();
		}

		static char Check(string s) {
			int w = 0;
			// Each character adds its alphabet position plus one to a running value times 7,
			// modulo 32; the result picks the check character.
			foreach (char ch in s) w = (w * 7 + Alphabet.IndexOf(ch) + 1) % 32;
			return Alphabet[w];
		}

		public static string DeviceCode(string deviceId) {
			using (SHA256 h = SHA256.Create()) {
				string body = Base32(h.ComputeHash(Encoding.UTF8.GetBytes("obnorix-device|" + deviceId)), 11);
				return body + Check(body);
			}
		}

		public static string Group(string s) {
			StringBuilder o = new StringBuilder();
			// Inserts a dash every four characters, so the 12-character device code shows as
			// XXXX-XXXX-XXXX.
			for (int i = 0; i < s.Length; i++) { if (i > 0 && i % 4 == 0) o.Append('-'); o.Append(s[i]); }
			return o.ToString();
		}
	}

	internal sealed class License {
		const long Day = 86400000L;
		const string RegPath = @"Software\ObnoRix\Licentie";
		const int TrialDays = 7;
		readonly string code;
		// How far a token's signed time may lie from now and still count.
		const long Grace = 60L * 86400L * 1000L;

		public License() {
			code = ComputeCode();
		}

		// ---- storage ----
		static string Read(string name) {
			try {
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) return k == null ? null : k.GetValue(name) as string;
			} catch { return null; }
		}
		static void Write(string name, string value) {
			try {
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(name, value, RegistryValueKind.String);
			} catch { }
		}

		// MachineGuid is world-readable.
		string ComputeCode() {
			string id = null;
			try {
				using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (RegistryKey k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) id = k == null ? null : k.GetValue("MachineGuid") as string;
			} catch { }
			if (string.IsNullOrEmpty(id)) {
				id = Read("fallbackId");
				// The random id is saved so the device code stays the same on later runs.
				if (id == null) { id = Guid.NewGuid().ToString(); Write("fallbackId", id); }
			} else id = "win|" + id.Trim().ToLowerInvariant();
			return LicenseCore.DeviceCode(id);
		}

		// ---- token ----
		static byte[] B64Url(string s) {
			s = s.Replace('-', '+').Replace('_', '/');
			while (s.Length % 4 != 0) s += "=";
			return Convert.FromBase64String(s);
		}

		// The signed timestamp in a token, or -1 when the token is missing/forged.
		long SignedTime(string token, string prefix) {
			try {
				if (string.IsNullOrEmpty(token)) return -1;
				string[] p = token.Split('.');
				// A token has four dot-separated parts: the prefix, a base64url payload, a third
				// part that is not checked, and a base64url signature.
				if (p.Length != 4 || p[0] != prefix) return -1;
				byte[] payload = B64Url(p[1]);
				string[] f = Encoding.ASCII.GetString(payload).Split('|');
				// The payload reads prefix|device code|time, so a token issued for another device
				// is rejected.
				if (f.Length < 3 || f[0] != prefix || f[1] != code) return -1;
				byte[] sig = B64Url(p[3]);
				// A P-256 signature in raw r-and-s form is exactly 64 bytes.
				if (sig.Length != 64) return -1;
				using (ECDsa ec = ECDsa.Create(new ECParameters {
					Curve = ECCurve.NamedCurves.nistP256,
					Q = new ECPoint { X = Convert.FromBase64String("qEVFDmNgdd200UrXrzw0zJK6QyCYnY96tR5xf9vXUe0="), Y = Convert.FromBase64String("LQVUPXVwEFFfi9UuWM2vjXSSCxHMLJBddSGEvlY+UEU=") }
				})) return ec.VerifyData(payload, sig, HashAlgorithmName.SHA256)
					? long.Parse(f[2], CultureInfo.InvariantCulture) : -1;
			} catch { return -1; }
		}

		bool TokenOk(string token) { return SignedTime(token, "TVL1") >= 0; }
		// A valid token whose signed time lies within the grace window of now.
		bool Fresh(string token) {
			long e = SignedTime(token, "TVL1");
			// The signed time is in seconds and is compared in milliseconds against the 60-day
			// grace window, in either direction.
			return e >= 0 && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - e * 1000) < Grace;
		}

		/// <summary>
		/// A missing or unparsable value reads as 0.
		/// </summary>
		static long ReadLong(string n) { long v; long.TryParse(Read(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }

		public static bool IsPublic { get { return true; } }

		// ---- UI API ----
		bool Licensed() { return Fresh(Read("token")); }

		// A real token whose signed time has fallen outside the grace window.
		bool Stale() { string t = Read("token"); return TokenOk(t) && !Fresh(t); }
		int DaysLeft() {
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), start = ReadLong("start"), seen = ReadLong("seen");
			if (start == 0) { start = now; Write("start", start.ToString(CultureInfo.InvariantCulture)); }
			// "seen" only ever grows, so winding the clock back cannot add trial time.
			long t = Math.Max(now, seen); // clock set back → no time back
			if (t != seen) Write("seen", t.ToString(CultureInfo.InvariantCulture));
			long ms = (start + TrialDays * Day) - t;
			// Rounds up to whole days and caps at seven; with 6.5 days left it shows 7, and once
			// the trial is over it shows 0.
			return ms > 0 ? (int)Math.Min(TrialDays, (ms + Day - 1) / Day) : 0;
		}

		public bool Allowed() { return !IsPublic || Licensed() || DaysLeft() > 0; }

		public string StatusJson() {
			if (!IsPublic) return "{\"public\":false}";
			bool lic = Licensed();
			return "{\"public\":true,\"licensed\":" + (lic ? "true" : "false") +
				(!lic && Stale() ? ",\"stale\":true" : "") +
				",\"days\":" + (lic ? 0 : DaysLeft()) +
				",\"code\":\"" + LicenseCore.Group(code) + "\"}";
		}
		// Proof for a renewal, or "" when there is none to show — a non-public
		// build, or no valid token in the store.
		public string Token() {
			string token = Read("token");
			return IsPublic && TokenOk(token) ? token : "";
		}

		// Verify the proof locally; only a valid revocation no older than the
		// stored token erases it.
		public bool Revoke(string proof) {
			if (!IsPublic) return false;
			long d = SignedTime(proof, "TVR1"), e = SignedTime(Read("token"), "TVL1");
			// Without a stored token e is -1, so any validly signed revocation succeeds.
			if (d < 0 || d < e) return false;
			try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.DeleteValue("token", false); } catch { }
			return true;
		}

		public bool Activate(string token) {
			if (!IsPublic) return true;
			if (!TokenOk(token)) return false;
			Write("token", token);
			return true;
		}
	}
}
