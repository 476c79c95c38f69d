/*
 * Holds ETW provider GUIDs and keywords, along with helpers that attach file facts to events.
 * PathOf resolves a process ID to its image path through a cache checked against creation time,
 * DosPath rewrites kernel device paths using a device map rebuilt at most every five minutes, and
 * DownloadedFrom reads a file's Zone.Identifier stream for the host it names. All state is static
 * and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Services.Etw
{
	/// <summary>The provider GUIDs, in one place — so a change of meaning is a change here and not a
	/// string pasted around the code.</summary>
	public static class EtwProviders
	{
		/// <summary>Microsoft-Windows-Kernel-File.</summary>
		public static readonly Guid KernelFile = new Guid("edd08927-9cc4-4e65-b970-c2560fb5c289");
		/// <summary>
		/// Each keyword is a single bit, so several can be combined with |.
		/// </summary>
		public const ulong KernelFileCreateKeyword = 0x80;
		public const ulong KernelFileReadKeyword = 0x100;
		public const ulong KernelFileIoKeyword = 0x20;

		/// <summary>Microsoft-Windows-Kernel-Network.</summary>
		public static readonly Guid KernelNetwork = new Guid("7dd42a49-5329-4832-8dfd-43d979153a88");

		/// <summary>Microsoft-Windows-DXGI.</summary>
		public static readonly Guid Dxgi = new Guid("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");

		/// <summary>Microsoft-Windows-Direct3D9.</summary>
		public static readonly Guid D3D9 = new Guid("783aca0a-790e-4d7f-8451-aa850511c6b9");
	}

	/// <summary>Image paths by PID, and the bit of the NT path an event carries that nothing else speaks.</summary>
	public static class ProcessLookup
	{
		/// <summary>
		/// Maps a PID to its creation time and path; a null path is cached too, so a failed query
		/// is not retried until the creation time differs.
		/// </summary>
		private static readonly ConcurrentDictionary<int, System.Tuple<long, string>> _paths = new ConcurrentDictionary<int, System.Tuple<long, string>>();

		/// <summary>Drive letter mappings, refreshed every five minutes rather than queried per path.</summary>
		private static System.Collections.Generic.Dictionary<string, string> _devices;
		private static DateTime _devicesAt;

		[DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
		private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr h);

		[DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);

		[DllImport("kernel32.dll", EntryPoint = "GetProcessTimes")]
		private static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

		[DllImport("kernel32.dll", EntryPoint = "QueryDosDevice", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int QueryDosDevice(string device, System.Text.StringBuilder target, int max);

		[DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

		/// <summary>Cached by PID and creation time, so a reused PID is not answered with the old image.
		/// When the process can no longer be opened, the last known path for the PID is returned.</summary>
		public static string PathOf(int pid)
		{
			// PIDs 4 and below get null without a query.
			if (pid <= 4) return null;
			const int QUERY_LIMITED_INFORMATION = 0x1000;
			var h = OpenProcess(QUERY_LIMITED_INFORMATION, false, pid);
			// A process that cannot be opened gets whatever was last cached for its PID, whatever
			// that entry's creation time.
			if (h == IntPtr.Zero)
			{
				Tuple<long, string> cached;
				return _paths.TryGetValue(pid, out cached) ? cached.Item2 : null;
			}
			try
			{
				long created, exited, kernel, user; created = 0;
				GetProcessTimes(h, out created, out exited, out kernel, out user);
				Tuple<long, string> hit;
				// A hit needs the same creation time: if PID 1234 was cached at T1 and now belongs
				// to a process created at T2, the path is queried again and replaces the entry.
				if (_paths.TryGetValue(pid, out hit) && hit.Item1 == created) return hit.Item2;

				var sb = new System.Text.StringBuilder(1024);
				int size = sb.Capacity;
				// On success size becomes the number of characters written, without the
				// terminator, and a path longer than 1024 characters fails and gives null.
				var path = QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
				// Past 4000 entries the whole cache is dropped rather than trimmed.
				if (_paths.Count > 4000) _paths.Clear();
				_paths[pid] = Tuple.Create(created, path);   // a reused pid has another creation time
				return path;
			}
			catch (Exception) { return null; }
			finally { CloseHandle(h); }
		}

		/// <summary>File paths arrive as \Device\HarddiskVolume2\...; the rest of the app speaks C:\....</summary>
		public static string DosPath(string kernelPath)
		{
			if (string.IsNullOrEmpty(kernelPath)) return null;
			if (kernelPath.Length > 2 && kernelPath[1] == ':') return kernelPath;
			// The map is replaced whole, never edited, once it is missing or older than five
			// minutes.
			if (_devices == null || DateTime.UtcNow - _devicesAt > TimeSpan.FromMinutes(5))
			{
				_devices = Devices();
				_devicesAt = DateTime.UtcNow;
			}
			return DosPath(kernelPath, _devices);
		}

		/// <summary>The pure half, over a given map, so it can be tested without touching the OS.</summary>
		public static string DosPath(string kernelPath, System.Collections.Generic.IDictionary<string, string> devices)
		{
			// The trailing backslash stops \Device\HarddiskVolume1 from matching
			// \Device\HarddiskVolume10\a; with \Device\HarddiskVolume2 mapped to C:,
			// \Device\HarddiskVolume2\Windows\a.exe becomes C:\Windows\a.exe, and no match gives
			// null.
			foreach (var d in devices)
				if (kernelPath.StartsWith(d.Key + "\\", StringComparison.OrdinalIgnoreCase))
					return d.Value + kernelPath.Substring(d.Key.Length);
			return null;
		}

		private static System.Collections.Generic.Dictionary<string, string> Devices()
		{
			var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var d in Environment.GetLogicalDrives())
			{
				// GetLogicalDrives yields entries like C:\, while QueryDosDevice takes C: without
				// the backslash.
				var letter = d.Substring(0, 2);
				var sb = new System.Text.StringBuilder(512);
				try
				{
					// A drive whose query fails stays out of the map, so its paths get no
					// translation.
					if (QueryDosDevice(letter, sb, sb.Capacity) <= 0) continue;
					// Several letters can map to one device (subst); the first one wins.
					var dev = sb.ToString();
					if (!map.ContainsKey(dev)) map[dev] = letter;
				}
				catch (Exception) { }
			}
			return map;
		}

		/// <summary>The host an executable was downloaded from, read from its Mark of the Web:
		/// HostUrl, or ReferrerUrl when no host has been found yet. Null when there is none.</summary>
		public static string DownloadedFrom(string exePath)
		{
			try
			{
				var text = ReadZoneIdentifier(exePath);
				if (text == null) return null;
				string host = null;
				// Lines without =, such as section headers, are skipped. HostUrl always replaces
				// the host, and ReferrerUrl counts only while none is set, so a later HostUrl wins
				// over an earlier ReferrerUrl.
				foreach (var raw in text.Split('\n'))
				{
					var line = raw.Trim();
					int eq = line.IndexOf('=');
					if (eq < 0) continue;
					var key = line.Substring(0, eq).Trim();
					var value = line.Substring(eq + 1).Trim();
					if (key.Equals("HostUrl", StringComparison.OrdinalIgnoreCase) ||
						(host == null && key.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase)))
					{
						Uri u;
						// Only the host name of an absolute URL is kept; relative or hostless
						// values are skipped.
						if (Uri.TryCreate(value, UriKind.Absolute, out u) && !string.IsNullOrEmpty(u.Host))
							host = u.Host;
					}
				}
				return host;
			}
			catch (Exception) { return null; }
		}

		/// <summary>The Zone.Identifier stream in full, opened by CreateFile's <c>path:StreamName</c>
		/// syntax for reading, sharing read and write.</summary>
		private static string ReadZoneIdentifier(string path)
		{
			const uint GENERIC_READ = unchecked((uint)0x80000000);
			const uint FILE_SHARE_READ = 0x1, FILE_SHARE_WRITE = 0x2;
			const uint OPEN_EXISTING = 3;
			// Sharing read and write lets another process keep the file open; a missing file or
			// stream fails here and yields null.
			var h = CreateFile(path + ":Zone.Identifier", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
				IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
			if (h == new IntPtr(-1)) return null;        // INVALID_HANDLE_VALUE: no stream is the common case
			// The SafeFileHandle owns the raw handle, so disposing the stream closes it.
			using (var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(h, true))
			using (var stream = new System.IO.FileStream(handle, System.IO.FileAccess.Read))
			using (var reader = new System.IO.StreamReader(stream))
				return reader.ReadToEnd();
		}
	}
}
