/*
 * The machine as the registry compaction sees it: the clock, the signed-in user's hive folders,
 * the Windows config folder, the product's data folder, admin rights, a pending update restart,
 * battery power, restore points, and the file operations on hive copies.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Services.Utils;

namespace Services.Tuneup
{
	public class RealCompactSystem : ICompactSystem
	{
		public DateTime UtcNow { get { return DateTime.UtcNow; } }
		public bool IsAdmin { get { return UacUtils.IsProcessElevated; } }
		/// <summary>
		/// The SID of the account the compaction runs as; its hives are the user hives. Null when it
		/// can't be read, and the user hives are then left out as unknown.
		/// </summary>
		public string UserSid
		{
			get
			{
				try { using (var id = WindowsIdentity.GetCurrent()) return id.User?.Value; }
				catch (Exception) { return null; }
			}
		}
		public string UserProfile { get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }
		public string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
		/// <summary>System32\config, where the machine hives live.</summary>
		public string ConfigDir { get { return Path.Combine(Environment.SystemDirectory, "config"); } }
		public string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel"); } }

		/// <summary>
		/// The keys Windows Update and servicing leave while they wait for a restart; the first one
		/// found is returned, null when there is none.
		/// </summary>
		public string UpdateRestartPending()
		{
			foreach (var k in new[] {
				@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
				@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending" })
			{
				using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (var key = m.OpenSubKey(k, false))
					if (key != null) return k;
			}
			return null;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct SYSTEM_POWER_STATUS
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte SystemStatusFlag;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

		/// <summary>True only when Windows says the power line is off (0); unknown counts as mains.</summary>
		public bool OnBattery()
		{
			SYSTEM_POWER_STATUS s;
			return GetSystemPowerStatus(out s) && s.ACLineStatus == 0;
		}

		public bool CreateRestorePoint(string description)
		{
			return Services.WindowsRepair.WindowsRepairService.CreateRestorePoint(description);
		}

		/// <summary>Null for a file that is not there.</summary>
		public long? FileSize(string path)
		{
			var f = new FileInfo(path);
			return f.Exists ? f.Length : (long?)null;
		}

		public long? FreeSpace(string path)
		{
			return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
		}

		public bool Exists(string path) { return File.Exists(path); }

		/// <summary>A file that can't be opened for exclusive use is held by someone.</summary>
		public bool InUse(string path)
		{
			try
			{
				using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
			}
			catch (IOException) { return true; }
			catch (UnauthorizedAccessException) { return true; }
		}

		public void PrepareFolder(string dir) { Directory.CreateDirectory(dir); }

		public void CopySecurity(string from, string to)
		{
			var acl = File.GetAccessControl(from);
			acl.SetAccessRuleProtection(true, true);
			File.SetAccessControl(to, acl);
		}

		public void Delete(string path) { File.Delete(path); }

		/// <summary>Null for a file that is not there.</summary>
		public string ReadText(string path) { return File.Exists(path) ? File.ReadAllText(path) : null; }

		public void WriteText(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}
	}
}
