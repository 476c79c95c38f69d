/*
 * The hive operations of the registry compaction through the Windows registry API: the backup and
 * restore privileges, saving a loaded hive to a file in the latest (compact) format, counting the
 * keys and values of a live hive or of a saved copy (loaded as an application hive), the current
 * control set, and queueing a hive file to replace a loaded hive at the next restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Services.Tuneup
{
	public class RegistryHiveNative : IRegistryHiveOps
	{
		static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
		static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
		const int KEY_READ = 0x20019;
		const int KEY_WOW64_64KEY = 0x0100;
		const uint REG_OPTION_BACKUP_RESTORE = 0x4;
		const uint REG_LATEST_FORMAT = 2;
		const uint REG_PROCESS_APPKEY = 0x1;
		const uint TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008, SE_PRIVILEGE_ENABLED = 0x2;
		const int ERROR_NOT_ALL_ASSIGNED = 1300;
		static readonly string[] Needed = { "SeBackupPrivilege", "SeRestorePrivilege" };

		[StructLayout(LayoutKind.Sequential)]
		struct LUID { public uint LowPart; public int HighPart; }

		[StructLayout(LayoutKind.Sequential)]
		struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID Luid; public uint Attributes; }

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState,
			uint bufferLength, IntPtr previousState, IntPtr returnLength);
		[DllImport("kernel32.dll")]
		static extern IntPtr GetCurrentProcess();
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(IntPtr handle);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int samDesired, out IntPtr result);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int RegSaveKeyEx(IntPtr hKey, string file, IntPtr securityAttributes, uint flags);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int RegReplaceKey(UIntPtr hKey, string subKey, string newFile, string oldFile);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int RegLoadAppKey(string file, out IntPtr result, int samDesired, uint options, uint reserved);
		[DllImport("advapi32.dll")]
		static extern int RegCloseKey(IntPtr hKey);

		/// <summary>Switches the privileges off again on Dispose.</summary>
		sealed class Elevation : IDisposable
		{
			public void Dispose() { try { Adjust(false); } catch (Exception) { } }
		}

		/// <summary>
		/// Null with the reason when the token lacks the backup or restore privilege (a process that
		/// isn't elevated) or the call fails.
		/// </summary>
		public IDisposable Privileges(out string error)
		{
			try { error = Adjust(true); }
			catch (Exception ex) { error = ex.Message; }
			return error == null ? new Elevation() : null;
		}

		/// <summary>Null when both privileges are set as asked, else the one that wasn't.</summary>
		static string Adjust(bool on)
		{
			IntPtr token;
			if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
				return new Win32Exception(Marshal.GetLastWin32Error()).Message;
			try
			{
				foreach (var name in Needed)
				{
					var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = on ? SE_PRIVILEGE_ENABLED : 0 };
					if (!LookupPrivilegeValue(null, name, out tp.Luid)) return name;
					if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) ||
					    Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED) return name;
				}
				return null;
			}
			finally { CloseHandle(token); }
		}

		/// <summary>"HKLM\SOFTWARE" gives HKEY_LOCAL_MACHINE and "SOFTWARE"; "HKU\S-1-..." gives HKEY_USERS.</summary>
		static void Split(string keyPath, out UIntPtr root, out RegistryHive hive, out string sub)
		{
			var i = keyPath.IndexOf('\\');
			var head = i < 0 ? keyPath : keyPath.Substring(0, i);
			sub = i < 0 ? "" : keyPath.Substring(i + 1);
			if (head.Equals("HKLM", StringComparison.OrdinalIgnoreCase)) { root = HKEY_LOCAL_MACHINE; hive = RegistryHive.LocalMachine; }
			else if (head.Equals("HKU", StringComparison.OrdinalIgnoreCase)) { root = HKEY_USERS; hive = RegistryHive.Users; }
			else throw new ArgumentException("not a hive path: " + keyPath);
		}

		static string Message(int code) { return new Win32Exception(code).Message; }

		/// <summary>Writes the loaded hive to the file in the latest format, which leaves out the free space. Null when saved.</summary>
		public string SaveCompactCopy(string keyPath, string file)
		{
			try
			{
				UIntPtr root; RegistryHive hive; string sub;
				Split(keyPath, out root, out hive, out sub);
				IntPtr key;
				var rc = RegOpenKeyEx(root, sub, REG_OPTION_BACKUP_RESTORE, KEY_READ | KEY_WOW64_64KEY, out key);
				if (rc != 0) return Message(rc);
				try
				{
					rc = RegSaveKeyEx(key, file, IntPtr.Zero, REG_LATEST_FORMAT);
					return rc == 0 ? null : Message(rc);
				}
				finally { RegCloseKey(key); }
			}
			catch (Exception ex) { return ex.Message; }
		}

		/// <summary>A second save of the same hive, taken to tell keys that come and go from lost ones.</summary>
		public string SaveSecondCopy(string keyPath, string file)
		{
			return SaveCompactCopy(keyPath, file);
		}

		public HiveCounts CountLive(string keyPath, IList<string> collectUnder, CancellationToken token)
		{
			UIntPtr root; RegistryHive hive; string sub;
			Split(keyPath, out root, out hive, out sub);
			using (var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
			using (var key = b.OpenSubKey(sub, false))
			{
				if (key == null) throw new InvalidOperationException("hive not loaded: " + keyPath);
				return Count(key, collectUnder, token);
			}
		}

		/// <summary>Loads the saved file as an application hive, private to this process, and counts it.</summary>
		public HiveCounts CountCopy(string file, IList<string> collectUnder, CancellationToken token)
		{
			IntPtr h;
			var rc = RegLoadAppKey(file, out h, KEY_READ, REG_PROCESS_APPKEY, 0);
			if (rc != 0) throw new Win32Exception(rc);
			using (var key = RegistryKey.FromHandle(new SafeRegistryHandle(h, true)))
				return Count(key, collectUnder, token);
		}

		/// <summary>
		/// Every key and value under the root. A key that may not be read counts as denied, one that
		/// can't be read for another reason as an error. Each critical subtree that exists gets the
		/// number of values under it.
		/// </summary>
		static HiveCounts Count(RegistryKey top, IList<string> collectUnder, CancellationToken token)
		{
			var c = new HiveCounts();
			var critical = (collectUnder ?? new List<string>()).ToList();
			var pending = new Stack<Tuple<RegistryKey, string>>();
			pending.Push(Tuple.Create(top, ""));
			while (pending.Count > 0)
			{
				token.ThrowIfCancellationRequested();
				var item = pending.Pop();
				var key = item.Item1;
				var rel = item.Item2;
				try
				{
					var values = key.ValueCount;
					c.Values += values;
					foreach (var k in critical)
					{
						if (rel.Equals(k, StringComparison.OrdinalIgnoreCase) || rel.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase))
						{
							int n;
							c.Collected.TryGetValue(k, out n);
							c.Collected[k] = n + values;
						}
					}
					foreach (var name in key.GetSubKeyNames())
					{
						var path = rel.Length == 0 ? name : rel + "\\" + name;
						try
						{
							var child = key.OpenSubKey(name, false);
							if (child == null) { c.Errors++; continue; }
							c.Keys++;
							pending.Push(Tuple.Create(child, path));
						}
						catch (SecurityException) { c.Denied++; }
						catch (UnauthorizedAccessException) { c.Denied++; }
					}
				}
				catch (SecurityException) { c.Denied++; }
				catch (UnauthorizedAccessException) { c.Denied++; }
				catch (System.IO.IOException) { c.Errors++; }
				finally { if (!ReferenceEquals(key, top)) key.Dispose(); }
			}
			return c;
		}

		/// <summary>HKLM\SYSTEM\Select, value Current; null when it can't be read.</summary>
		public int? CurrentControlSet()
		{
			using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (var k = b.OpenSubKey(@"SYSTEM\Select", false))
				return k?.GetValue("Current") as int?;
		}

		/// <summary>Queues the new file to become the hive at the next restart, the live file moving to keepOldAs. Null when queued.</summary>
		public string ScheduleReplace(string keyPath, string newFile, string keepOldAs)
		{
			try
			{
				UIntPtr root; RegistryHive hive; string sub;
				Split(keyPath, out root, out hive, out sub);
				var rc = RegReplaceKey(root, sub, newFile, keepOldAs);
				return rc == 0 ? null : Message(rc);
			}
			catch (Exception ex) { return ex.Message; }
		}
	}
}
