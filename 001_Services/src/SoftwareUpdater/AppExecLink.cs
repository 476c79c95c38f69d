/*
 * Reads and builds the data of a winget alias reparse point. ReadTarget fetches the raw buffer
 * from a file, and Parse extracts the launch target, but only for the DesktopAppInstaller package
 * family. Build produces a buffer in the layout that Parse reads.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Services.SoftwareUpdater {
	public static class AppExecLink {
		public const uint Tag = 0x8000001B;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, uint inSize, byte[] outBuf, uint outSize, out uint returned, IntPtr overlapped);

		public static string ReadTarget(string path) {
			using (var h = CreateFile(path, 0x80, 7, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
				if (h.IsInvalid) return null;
				var buf = new byte[16384];
				uint got;
				// Returns null if the open or the query fails; otherwise the buffer is cut to the
				// bytes actually returned before parsing.
				if (!DeviceIoControl(h, 0x000900A8, IntPtr.Zero, 0, buf, (uint)buf.Length, out got, IntPtr.Zero)) return null;
				Array.Resize(ref buf, (int)got);
				return Parse(buf);
			}
		}

		public static string Parse(byte[] buf) {
			if (buf == null || buf.Length < 12) return null;
			if (BitConverter.ToUInt32(buf, 0) != Tag) return null;    // exact tag, not a high nibble
			// The strings start after the 12-byte header, and & ~1 drops an odd trailing byte, so
			// 21 bytes decode as 20.
			var parts = Encoding.Unicode.GetString(buf, 12, (buf.Length - 12) & ~1).Split('\0');
			if (parts.Length < 3) return null;
			if (!string.Equals(parts[0], WingetLocator.PackageName + "_" + WingetLocator.PublisherId, StringComparison.OrdinalIgnoreCase)) return null;
			// The third NUL-separated string is the target; the second string is never checked.
			if (!string.IsNullOrEmpty(parts[2])) return parts[2];
			return null;
		}

		public static byte[] Build(string family, string appId, string target) {
			// Build's output parses back into family, appId, target, "0" and a trailing empty
			// string, so Parse returns target when family matches.
			var body = Encoding.Unicode.GetBytes(family + "\0" + appId + "\0" + target + "\0" + "0\0");
			var buf = new byte[12 + body.Length];
			BitConverter.GetBytes(Tag).CopyTo(buf, 0);
			BitConverter.GetBytes((ushort)(body.Length + 4)).CopyTo(buf, 4);
			BitConverter.GetBytes(3u).CopyTo(buf, 8);
			body.CopyTo(buf, 12);
			return buf;
		}
	}

}
