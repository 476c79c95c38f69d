/*
 * Turns drive readings into a report with a health percentage, a verdict and one line of advice.
 * Readings come from the service when it is active, and otherwise from WMI here. ReadDrivesHere
 * joins each Win32_DiskDrive row with three other sources: Storage-namespace counters keyed by
 * disk index, SMART tables keyed by PNP device ID, and the drive letters of the disk's partitions.
 * Check runs ReadDrives and then Assess on each reading, and AttentionBadge counts the Caution and
 * Bad results. The temperature thresholds are shared by TempLevelOf and by the hot-drive note in
 * Assess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Services.DiskHealth
{
	/// <summary>
	/// How hot a drive is running right now.
	/// </summary>
	public static class DiskHealthService
	{
		// How hot is too hot, in Celsius, by kind of drive.
		public const int SsdWarmC = 60, SsdHotC = 70, HddWarmC = 45, HddHotC = 55;

		/// <summary>
		/// The same thresholds, applied to the drive's own numbers - so the figure and the word
		/// for it are never computed apart.
		/// </summary>
		public static TempLevel TempLevelOf(int celsius, bool ssd)
		{
			// Picks the threshold pair for the drive kind. For example, an SSD at 65 C passes warm
			// (60) but not hot (70), so it is Warm, while a hard drive at 65 C is TooHot.
			var warm = ssd ? SsdWarmC : HddWarmC;
			var hot = ssd ? SsdHotC : HddHotC;
			if (celsius >= hot) return TempLevel.TooHot;
			return celsius >= warm ? TempLevel.Warm : TempLevel.Normal;
		}

		/// <summary>
		/// The temperature in Fahrenheit, rounded to whole degrees with halves rounded away from zero.
		/// </summary>
		public static int ToFahrenheit(int celsius)
		{
			// The math is done in double so nothing is lost before rounding; 37 C gives 98.6,
			// which rounds to 99.
			return (int)Math.Round(celsius * 9.0 / 5 + 32, MidpointRounding.AwayFromZero);
		}

		public static DiskReport Assess(DiskReading r)
		{
			// The raw reading stays on the report, because the monitor keys its saved verdicts on
			// the reading's serial and model.
			var report = new DiskReport { Reading = r };

			var letters = string.Join(", ", r.Letters);
			// A named volume keeps its own name; an unnamed one falls back to a generic USB-drive
			// or drive label.
			var label = string.IsNullOrEmpty(r.VolumeName) ? (r.IsUsb ? Services.Localization.Loc.T("Engine.Disk.UsbDrive") : Services.Localization.Loc.T("Engine.Disk.Drive")) : r.VolumeName;
			report.Name = letters.Length > 0 ? Services.Localization.Loc.F("Engine.Disk.NameLetters", label, letters) : label;

			var model = (r.Model ?? Services.Localization.Loc.T("Engine.Disk.UnknownModel")).Trim();
			// Models whose text already carries a capacity, such as 500GB or 1.5 TB, skip the
			// appended size so it is not shown twice.
			var hasSize = System.Text.RegularExpressions.Regex.IsMatch(model, @"\d+(\.\d+)?\s?(TB|GB)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var kind = r.IsUsb ? Services.Localization.Loc.T("Engine.Disk.UsbStick") : r.IsSsd ? Services.Localization.Loc.T("Engine.Disk.Ssd") : Services.Localization.Loc.T("Engine.Disk.HardDrive");
			report.Description = Services.Localization.Loc.F("Engine.Disk.Description", model + (hasSize ? "" : " " + FormatSize(r.SizeBytes)), kind);

			// USB sticks almost never report health data at all - say so politely, not as bad.
			if (r.IsUsb || (r.WindowsHealth == null && r.WearPercent == null && r.Reallocated == null
			    && r.Pending == null && !r.SmartPredictsFailure && r.TemperatureC == null))
			{
				// NotAvailable leaves HealthPercent and BadSpots unset, and the monitor skips
				// these drives entirely.
				report.Verdict = DiskVerdict.NotAvailable;
				report.Line = r.IsUsb
					? "USB sticks and memory cards don't report their health."
					: "This drive doesn't report its health to Windows.";
				return report;
			}

			// Missing counters count as zero, and all three kinds add up to one total. That total
			// drives both the penalty and the rule below that keeps such a drive out of Good.
			report.BadSpots = (r.Reallocated ?? 0) + (r.Pending ?? 0) + (r.Uncorrectable ?? 0);

			// -- estimate a 0-100 life left --------------------------------
			var life = 100.0;
			// Only SSD wear lowers the starting score, and a drive without it starts at 100. For
			// example, wear 20 gives 80.
			if (r.IsSsd && r.WearPercent != null) life = 100 - r.WearPercent.Value; // wear is the SSD's own life used

			// Known bad spots weigh heavily.
			if (report.BadSpots > 0)
				life -= Math.Min(60, 15 + 1.2 * report.BadSpots);

			// Strong warning signs cap how healthy it can look.
			if ((r.Pending ?? 0) > 0 || (r.Uncorrectable ?? 0) > 0)
				life = Math.Min(life, 69);
			// WindowsHealth 1 caps the score at 69, as pending or uncorrectable sectors do. A
			// value of 2, or a SMART failure prediction, caps it at 30, which always lands in Bad.
			if (r.WindowsHealth == 1) life = Math.Min(life, 69);
			if (r.WindowsHealth == 2 || r.SmartPredictsFailure) life = Math.Min(life, 30);

			// The score is clamped to 1..100 before rounding, so a heavily penalised drive still
			// reports 1. Example: SSD wear 20 gives 80; 10 bad spots subtract min(60, 27), leaving
			// 53; pending > 0 caps at 69, so 53 stays and the verdict is Caution.
			report.HealthPercent = (int)Math.Round(Math.Max(1, Math.Min(100, life)));

			// Bands are 80 and up for Good, 50 to 79 for Caution and below 50 for Bad.
			report.Verdict = report.HealthPercent >= 80 ? DiskVerdict.Good
				: report.HealthPercent >= 50 ? DiskVerdict.Caution
				: DiskVerdict.Bad;
			// A drive with any bad spot is never Good, even when its score is 80 or more. For
			// example, one bad spot on an HDD gives 100 - 16.2, about 84.
			if (report.Verdict == DiskVerdict.Good && report.BadSpots > 0) report.Verdict = DiskVerdict.Caution;

			// The advice names just the first letter; ReadVolumes adds letters in sorted order.
			var where = r.Letters.Count > 0 ? " on " + r.Letters[0] : "";
			switch (report.Verdict)
			{
				case DiskVerdict.Good:
					report.Line = r.IsSsd && r.WearPercent != null && r.WearPercent < 50
						? "Healthy. At this rate it has many years left."
						: "Healthy.";
					// The hot note only appears on Good drives and uses the hot threshold, not the
					// warm one; an HDD at 55 C gets it, one at 54 C does not.
					if (r.TemperatureC != null && r.TemperatureC.Value >= (r.IsSsd ? SsdHotC : HddHotC))
					{
						report.Line += " It runs hot; check the fans and airflow.";
						report.LineIsWarning = true;
					}
					break;
				case DiskVerdict.Caution:
					report.LineIsWarning = true;
					// Bad spots take precedence over wear. WearPercent >= 50 is false when wear is
					// null, so every other Caution falls through to the last message.
					report.Line = report.BadSpots > 0
						? "This drive has started to develop bad spots. It still works, but drives like this often get worse. Copy anything important" + where + " to another drive or the cloud soon."
						: r.IsSsd && r.WearPercent >= 50
							? "This SSD has used most of its life. Copy anything important" + where + " to another drive or the cloud soon."
							: "Windows reports a problem with this drive. Copy anything important" + where + " to another drive or the cloud soon.";
					break;
				case DiskVerdict.Bad:
					report.LineIsWarning = true;
					report.Line = "This drive may fail soon. Copy anything important" + where + " to another drive or the cloud now.";
					break;
			}
			return report;
		}

		public static string FormatSize(long b)
		{
			if (b <= 0) return "";
			// Terabytes get one decimal below 10 TB and none above: 1.5e12 bytes shows 1.5 TB and
			// 1.6e13 shows 16 TB. Anything smaller is whole gigabytes, and zero or negative sizes
			// give an empty string, which Assess appends after a space.
			return b >= 1e12 ? Math.Round(b / 1e12, b >= 1e13 ? 0 : 1).ToString("0.#") + " TB" : Math.Round(b / 1e9).ToString("0") + " GB";
		}

		public static string FormatPowerOn(long hours)
		{
			// Examples: 1000 hours is 41.7 days, shown as 41 days; 5000 hours is 208 days, shown
			// as 6 months; 20000 hours is 833 days, shown as 2.3 years. Anything under a day shows
			// as 1.
			var days = hours / 24.0;
			if (days < 60) return Math.Max(1, (int)days) + " days";
			if (days < 730) return ((int)(days / 30.4)) + " months";
			return Math.Round(days / 365.25, 1).ToString("0.#") + " years";
		}

		public static List<DiskReport> Check()
		{
			// Readings are assessed in the order they were read. Nothing is cached, so each call
			// queries WMI or the service again.
			return ReadDrives().Select(Assess).ToList();
		}

		/// <summary>
		/// A short badge counting the drives that need looking at. Null when no disk does.
		/// </summary>
		public static string AttentionBadge(IEnumerable<DiskReport> reports)
		{
			// NotAvailable and Good drives are not counted.
			int bad = reports.Count(r => r.Verdict == DiskVerdict.Caution || r.Verdict == DiskVerdict.Bad);
			return bad == 0 ? null : Services.Localization.Loc.P("Engine.Disk.Attention", bad);
		}

		/// <summary>
		/// Whether temperatures show in Celsius: they do in metric regions, and when the region can't be read.
		/// </summary>
		public static Func<bool> UsesCelsius = () =>
		{
			try
			{
				return System.Globalization.RegionInfo.CurrentRegion.IsMetric;
			}
			catch (Exception)
			{
				return true;
			}
		};

		/// <summary>
		/// Reads the drives through the service.
		/// </summary>
		public static Func<List<DiskReading>> ViaService = Services.Admin.DiskHealthViaService.Read;

		/// <summary>
		/// Asks the service first when it is active, and reads the drives here when that gives
		/// no answer.
		/// </summary>
		public static List<DiskReading> ReadDrives()
		{
			List<DiskReading> found = null;
			string reader = "here";
			// The service is only asked when JunkViaService reports it active. A throw or a null
			// list falls through to the local read below.
			if (Admin.JunkViaService.Active())
				try
				{
					found = ViaService();
					reader = "the service";
				}
				catch (Exception)
				{
					found = null;
				}
			if (found == null)
			{
				found = ReadDrivesHere();
				// Reset because the service may have returned null after reader was already set to
				// the service.
				reader = "here";
			}
			// How many drives were read, and by whom, goes to the log.
			try
			{
				// Logging is wrapped so that a logger failure never stops the readings being
				// returned.
				new Services.Infrastructure.LoggerNLog().Info("[DiskHealth] " + found.Count + " drive(s) read " + reader);
			}
			catch (Exception)
			{
			}
			return found;
		}

		public static List<DiskReading> ReadDrivesHere()
		{
			var drives = new List<DiskReading>();
			// Both side tables are read once up front and then joined to every disk row. Each
			// returns an empty dictionary on failure, which leaves those fields null.
			var smart = ReadSmart();
			var diskInfo = ReadPhysicalDisks();

			try
			{
				// Any failure while enumerating ends the loop, and drives already added are still
				// returned.
				using (var s = new ManagementObjectSearcher(
					"SELECT Index, Model, SerialNumber, Size, InterfaceType, MediaType, PNPDeviceID, DeviceID FROM Win32_DiskDrive"))
				foreach (ManagementObject d in s.Get())
				using (d)
				{
					var r = new DiskReading
					{
						Model = d["Model"] as string,
						Serial = (d["SerialNumber"] as string ?? "").Trim(),
						SizeBytes = Convert.ToInt64(d["Size"] ?? 0),
					};
					var iface = d["InterfaceType"] as string ?? "";
					var media = d["MediaType"] as string ?? "";
					// Removable media counts as USB here. The Storage BusType below can also set
					// it but never clears it.
					r.IsUsb = iface == "USB" || media.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0;

					int index = Convert.ToInt32(d["Index"]);
					Dictionary<string, object> ext;
					// The Storage namespace keys physical disks by DeviceId, matched here against
					// the disk's Index as text.
					if (diskInfo.TryGetValue(index.ToString(), out ext))
					{
						// MediaType 4 sets IsSsd; any other value leaves it false.
						if (ext.ContainsKey("MediaType")) r.IsSsd = Convert.ToInt32(ext["MediaType"]) == 4;
						if (ext.ContainsKey("BusType") && Convert.ToInt32(ext["BusType"]) == 7) r.IsUsb = true;
						if (ext.ContainsKey("HealthStatus")) r.WindowsHealth = Convert.ToInt32(ext["HealthStatus"]);
						// A zero temperature or zero power-on hours counts as not reported, so
						// SMART can still fill them in below.
						if (ext.ContainsKey("Temperature") && Convert.ToInt32(ext["Temperature"]) > 0)
							r.TemperatureC = Convert.ToInt32(ext["Temperature"]);
						if (ext.ContainsKey("Wear")) r.WearPercent = Convert.ToInt32(ext["Wear"]);
						if (ext.ContainsKey("PowerOnHours") && Convert.ToInt64(ext["PowerOnHours"]) > 0)
							r.PowerOnHours = Convert.ToInt64(ext["PowerOnHours"]);
						if (ext.ContainsKey("ReadErrorsUncorrected"))
							r.Uncorrectable = Convert.ToInt64(ext["ReadErrorsUncorrected"]);
					}

					// SMART raw values (older drives / USB bridges that pass it through).
					var pnp = (d["PNPDeviceID"] as string ?? "").ToUpperInvariant();
					// SMART instance names are matched by prefix against the PNP device ID,
					// ignoring case. An empty PNP ID never matches, and the first match wins.
					var match = smart.FirstOrDefault(kv => pnp.Length > 0 && kv.Key.ToUpperInvariant().StartsWith(pnp));
					// FirstOrDefault yields a default pair with a null value when nothing matched.
					if (match.Value != null)
					{
						var attrs = match.Value.Item1;
						r.SmartPredictsFailure = match.Value.Item2;
						long v;
						if (attrs.TryGetValue(5, out v)) r.Reallocated = v;
						if (attrs.TryGetValue(197, out v)) r.Pending = v;
						// Attribute 198 never lowers the Storage counter; the larger of the two
						// values is kept.
						if (attrs.TryGetValue(198, out v)) r.Uncorrectable = Math.Max(r.Uncorrectable ?? 0, v);
						// SMART fills power-on hours and temperature only when the Storage
						// counters left them empty. For temperature, only the low byte of the raw
						// value is used.
						if (attrs.TryGetValue(9, out v) && r.PowerOnHours == null) r.PowerOnHours = v;
						if (attrs.TryGetValue(194, out v) && r.TemperatureC == null) r.TemperatureC = (int)(v & 0xFF);
					}

					// Letters, used space and volume name are filled in for each disk after its
					// health fields.
					ReadVolumes(index, r);
					drives.Add(r);
				}
			}
			catch (Exception) { }
			return drives;
		}

		private static void ReadVolumes(int diskIndex, DiskReading r)
		{
			try
			{
				// Collects the partition IDs on this disk index, used to filter the association
				// table below.
				var partitions = new HashSet<string>();
				using (var p = new ManagementObjectSearcher("SELECT DeviceID, DiskIndex FROM Win32_DiskPartition"))
				foreach (ManagementObject item in p.Get())
				using (item)
				if (Convert.ToInt32(item["DiskIndex"]) == diskIndex) partitions.Add(item["DeviceID"] as string);

				var letters = new List<string>();
				using (var m = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition"))
				foreach (ManagementObject item in m.Get())
				using (item)
				{
					var ant = item["Antecedent"] as string ?? "";
					var dep = item["Dependent"] as string ?? "";
					// Antecedent and Dependent are object paths. The regex takes the quoted
					// DeviceID value from each, giving a partition ID and a drive letter.
					var ap = Regex.Match(ant, @"DeviceID=""([^""]+)""").Groups[1].Value;
					var dl = Regex.Match(dep, @"DeviceID=""([^""]+)""").Groups[1].Value;
					if (partitions.Contains(ap) && dl.Length > 0) letters.Add(dl);
				}

				// Distinct and sorted, so each letter appears once and Letters stays in order.
				foreach (var letter in letters.Distinct().OrderBy(x => x))
				{
					// Backslashes and single quotes are escaped for the WQL string literal.
					var quoted = letter.Replace("\\", "\\\\").Replace("'", "\\'");
					using (var ld = new ManagementObjectSearcher("SELECT DeviceID, Size, FreeSpace, VolumeName FROM Win32_LogicalDisk WHERE DeviceID='" + quoted + "'"))
					foreach (ManagementObject item in ld.Get())
					using (item)
					{
						r.Letters.Add(letter);
						long size = Convert.ToInt64(item["Size"] ?? 0), free = Convert.ToInt64(item["FreeSpace"] ?? 0);
						// Used space adds size minus free over every volume of the disk. The
						// volume name comes from the first letter that has one.
						r.UsedBytes += size - free;
						if (string.IsNullOrEmpty(r.VolumeName)) r.VolumeName = item["VolumeName"] as string;
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Gets the readings from the Storage stack: temperature, SSD wear, power-on hours,
		/// uncorrected errors.
		/// </summary>
		private static Dictionary<string, Dictionary<string, object>> ReadPhysicalDisks()
		{
			var info = new Dictionary<string, Dictionary<string, object>>();
			const string ns = @"\\.\root\Microsoft\Windows\Storage";
			try
			{
				// Each physical disk's row starts with its MediaType, BusType and HealthStatus.
				// Null properties are left out, so ContainsKey in ReadDrivesHere means the value
				// is present.
				var scope = new ManagementScope(ns);
				using (var s = new ManagementObjectSearcher(scope,
					new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk")))
				foreach (ManagementObject pd in s.Get())
				using (pd)
				{
					var row = new Dictionary<string, object>();
					foreach (var p in new[] { "MediaType", "BusType", "HealthStatus" })
						if (pd[p] != null) row[p] = pd[p];

					try
					{
						// The reliability counter is fetched through the disk's association. If
						// that query fails, the disk keeps its base row.
						using (var c = new ManagementObjectSearcher(scope,
							new ObjectQuery("ASSOCIATORS OF {" + pd.Path.RelativePath + "} WHERE ResultClass = MSFT_StorageReliabilityCounter")))
						foreach (ManagementObject rc in c.Get())
						using (rc)
						{
							foreach (var p in new[] { "Temperature", "Wear", "PowerOnHours", "ReadErrorsUncorrected" })
								if (rc[p] != null) row[p] = rc[p];
						}
					}
					catch (Exception) { }

					// Keyed by DeviceId as a string, which ReadDrivesHere matches against the
					// Win32_DiskDrive Index.
					info[Convert.ToString(pd["DeviceId"])] = row;
				}
			}
			catch (Exception) { }
			return info;
		}

		private static Dictionary<string, Tuple<Dictionary<byte, long>, bool>> ReadSmart()
		{
			var result = new Dictionary<string, Tuple<Dictionary<byte, long>, bool>>(StringComparer.OrdinalIgnoreCase);
			try
			{
				// Failure predictions are gathered first so each attribute table can be paired
				// with its flag by instance name. A table with no flag gets false.
				var fail = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				using (var p = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
				foreach (ManagementObject o in p.Get())
				using (o)
					fail[o["InstanceName"] as string] = (bool)o["PredictFailure"];

				using (var d = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData"))
				foreach (ManagementObject o in d.Get())
				using (o)
				{
					var name = o["InstanceName"] as string;
					bool predicts = false;
					fail.TryGetValue(name, out predicts);
					// Instance names are compared ignoring case, and a later row with the same
					// name replaces the earlier one.
					result[name] = Tuple.Create(ParseSmart(o["VendorSpecific"] as byte[]), predicts);
				}
			}
			catch (Exception) { }
			return result;
		}

		/// <summary>
		/// SMART attribute table: 2-byte revision, then 30 attributes of 12 bytes each.
		/// Only the 6-byte raw value of each attribute is read.
		/// </summary>
		public static Dictionary<byte, long> ParseSmart(byte[] v)
		{
			var attrs = new Dictionary<byte, long>();
			if (v == null) return attrs;
			// Stops at 30 entries (2 + 30 x 12 = 362) or at the end of the buffer, whichever comes
			// first. Entries with id 0 are empty slots.
			for (int o = 2; o + 12 <= v.Length && o < 362; o += 12)
			{
				byte id = v[o];
				if (id == 0) continue;
				long raw = 0;
				// The raw value sits at bytes 5 to 10 of the entry, least significant first. The
				// loop shifts in byte 10 first, so byte 5 ends up lowest.
				for (int i = 5; i >= 0; i--) raw = (raw << 8) | v[o + 5 + i];
				// A repeated id keeps the later value.
				attrs[id] = raw;
			}
			return attrs;
		}
	}
}
