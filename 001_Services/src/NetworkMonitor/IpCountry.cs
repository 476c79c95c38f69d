/*
 * Maps an internet address to a two-letter country code through sorted tables of range starts, one
 * for IPv4 and one for the first 64 bits of IPv6. Current loads one table and shares it, Load
 * parses the gzip data into parallel arrays of starts and code indexes, and Lookup turns the
 * address into a number so that Find can pick its range and Code can map that range to a code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace Services.NetworkMonitor
{
	/// <summary>What country owns an address, from a compressed table of range starts. The table is
	/// loaded once and a lookup is a binary search with no I/O.</summary>
	public sealed class IpCountry
	{
		public const string FileName = "ipcountry.dat";

		private static readonly object _gate = new object();
		/// <summary>
		/// Stored only after a successful load, so while no file loads, every call probes both
		/// folders again.
		/// </summary>
		private static IpCountry _current;

		private string[] _codes;
		private uint[] _v4;
		private byte[] _v4c;
		private ulong[] _v6;
		private byte[] _v6c;

		public string Source { get; private set; }

		/// <summary>The table from the common application data folder or the program's folder, loaded
		/// on first use under a lock. Null when neither holds a readable one.</summary>
		public static IpCountry Current
		{
			get
			{
				lock (_gate)
				{
					if (_current != null) return _current;
					var dirs = new[] {
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel"),
						AppDomain.CurrentDomain.BaseDirectory,
					};
					foreach (var d in dirs)
						try
						{
							var f = Path.Combine(d, FileName);
							if (File.Exists(f)) { _current = Load(File.ReadAllBytes(f)); if (_current != null) break; }
						}
						catch (Exception) { /* next */ }
					return _current;
				}
			}
		}

		public static IpCountry Load(byte[] gz)
		{
			using (var ms = new MemoryStream(gz))
			using (var gzs = new GZipStream(ms, CompressionMode.Decompress))
			using (var br = new BinaryReader(gzs, Encoding.UTF8))
			{
				// After the header come a length-prefixed source, a count byte with that many
				// 2-byte codes, and then int32-counted IPv4 and IPv6 entries, each a start and a
				// code index; the starts must ascend for Find.
				if (Encoding.ASCII.GetString(br.ReadBytes(6)) != "SZIPC1") return null;
				var t = new IpCountry();
				t.Source = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
				int n = br.ReadByte();
				t._codes = new string[n];
				for (int i = 0; i < n; i++) t._codes[i] = Encoding.ASCII.GetString(br.ReadBytes(2));

				int c4 = br.ReadInt32();
				t._v4 = new uint[c4]; t._v4c = new byte[c4];
				for (int i = 0; i < c4; i++) { t._v4[i] = br.ReadUInt32(); t._v4c[i] = br.ReadByte(); }

				int c6 = br.ReadInt32();
				t._v6 = new ulong[c6]; t._v6c = new byte[c6];
				for (int i = 0; i < c6; i++) { t._v6[i] = br.ReadUInt64(); t._v6c[i] = br.ReadByte(); }
				return t;
			}
		}

		public string Lookup(string address)
		{
			if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out var a) || NetAddress.IsLocal(address)) return null;
			if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
			var b = a.GetAddressBytes();
			if (b.Length == 4)
			{
				// Big-endian bytes become a number, e.g. bytes 1, 2, 3, 4 give 0x01020304, so
				// comparisons follow address order.
				uint v = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
				int i = Find(_v4, v);
				return Code(_v4c, i);
			}
			ulong w = 0;
			// Only the first 8 bytes, the /64 prefix, take part in the comparison.
			for (int i = 0; i < 8; i++) w = w << 8 | b[i];
			return Code(_v6c, Find(_v6, w));
		}

		/// <summary>
		/// An index of -1, a code byte of 255 or an index past the code list all give null.
		/// </summary>
		private string Code(byte[] c, int i) => i >= 0 && c[i] != 255 && c[i] < _codes.Length ? _codes[c[i]] : null;

		/// <summary>The last range starting at or before the value, or -1.</summary>
		private static int Find<T>(T[] starts, T v) where T : IComparable<T>
		{
			int lo = 0, hi = starts.Length - 1, last = -1;
			while (lo <= hi)
			{
				int m = (lo + hi) >> 1;
				// Keep the candidate and search right for a later one: starts {10, 20, 30} with v
				// 25 give 1, and v 5 gives -1.
				if (starts[m].CompareTo(v) <= 0) { last = m; lo = m + 1; }
				else hi = m - 1;
			}
			return last;
		}
	}
}
