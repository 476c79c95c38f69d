/*
 * Carries privileged work from the desktop app to the elevated helper service as AdminRequest
 * commands, and answers those commands on the service side. Each class pairs a client method with
 * a Handle method. The client method (ViaService, Update, Read or Ask) sends a request, and it
 * reports a missing service as false or null so the caller can do the work in-process. Handle
 * checks the request's fields, does the work and returns an AdminResponse. Registry, file, update
 * and disk access sit behind public delegate fields that tests can replace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.DiskHealth;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Reporsitories;
using Services.Utils;

// Windows Explorer right-click menus, the definition update and disk health
// as commands.

namespace Services.Admin
{
	/// <summary>
	/// The Explorer right-click entries SpyZooka adds. Each one is its own
	/// service call. When the service can't do it, the change is logged as
	/// skipped.
	/// </summary>
	public static class ContextMenus
	{
		/// <summary>
		/// The only menu names that Handle accepts; any other name is refused before Apply runs.
		/// </summary>
		public static readonly string[] Menus = { "spyware", "uninstall", "shredder" };

		/// <summary>
		/// These are the shell trees under HKEY_CLASSES_ROOT that AlreadyInPlace inspects; the
		/// shredder entry must be present in all three.
		/// </summary>
		private const string DirShell = @"Directory\shell";
		private const string AllShell = @"*\shell";
		private const string RecycleShell = @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\shell";

		/// <summary>
		/// Entries that are already there and already correct don't need a
		/// service round trip.
		/// </summary>
		public static bool AlreadyInPlace(string menu)
		{
			// Each case passes only when the current entry exists and none of the other names
			// given to Has is present, so a leftover entry under another name still forces a
			// service call. An unknown menu returns false.
			switch (menu)
			{
				case "spyware":
					return Has(DirShell, "SpyZooka Spyware", "Belvarex Spyware")
						&& Has(AllShell, "SpyZooka Spyware");
				case "uninstall":
					if (!Has(AllShell, "SpyZooka Uninstall", "Belvarex Uninstall", "SpeedZooka Uninstall"))
					{
						return false;
					}
					// Make sure the icon path is still a real file.
					var icon = Value("*\\shell\\SpyZooka Uninstall", "Icon");
					// A missing Icon value, or one that is not a string, counts as not in place.
					return icon != null && FileExists(icon);
				case "shredder":
					foreach (var tree in new[] { DirShell, AllShell, RecycleShell })
					{
						if (!Has(tree, "SpyZooka Shredder", "Belvarex Shredder", "SpeedZooka Shredder"))
						{
							return false;
						}
					}
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Reads the subkeys of path once, then requires the wanted name to be present and every
		/// mustBeGone name to be absent. A missing key gives null subkeys and therefore false.
		/// Names compare by exact, case-sensitive string equality.
		/// </summary>
		private static bool Has(string path, string name, params string[] mustBeGone)
		{
			var subs = SubKeys(path);
			if (subs == null || Array.IndexOf(subs, name) < 0)
			{
				return false;
			}
			foreach (var gone in mustBeGone)
			{
				if (Array.IndexOf(subs, gone) >= 0)
				{
					return false;
				}
			}
			return true;
		}

		// Injectable for tests.
		public static Func<string, string[]> SubKeys = path =>
		{
			// Opens the 64-bit view of HKEY_CLASSES_ROOT read-only and returns null when the key
			// is absent.
			using (var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
			using (var key = root.OpenSubKey(path, false))
			{
				return key?.GetSubKeyNames();
			}
		};

		public static Func<string, string, string> Value = (path, name) =>
		{
			using (var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
			using (var key = root.OpenSubKey(path, false))
			{
				return key?.GetValue(name) as string;
			}
		};

		public static Func<string, bool> FileExists = File.Exists;

		/// <summary>
		/// Puts a menu in or takes it out. Returns false when the service
		/// isn't there, so the caller falls back to doing it itself.
		/// </summary>
		public static bool ViaService(string menu, bool on, bool removeLegacy = false)
		{
			// This is the only path that returns false, because without the service the caller
			// must make the change itself.
			if (!JunkViaService.Active())
			{
				return false;
			}
			try
			{
				// Only an "on" request can be skipped this way; an "off" request always goes to
				// the service. A registry read that throws is ignored and the request is sent
				// anyway.
				if (on && AlreadyInPlace(menu))
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			// Value carries "legacy" only when removeLegacy is set, and Handle turns it back into
			// Apply's legacy flag.
			var response = JunkViaService.Send(new AdminRequest
			{
				Command = "SetContextMenu",
				Name = menu,
				Option = on ? "on" : "off",
				Value = removeLegacy ? "legacy" : null
			});
			if (response != null && response.Ok)
			{
				return true;
			}
			try
			{
				AdminChannel.Log("[Admin] Explorer menu " + menu + " " + (on ? "on" : "off")
					+ " skipped: " + (response?.Message ?? "the SpyZooka service isn't available"));
			}
			catch (Exception)
			{
			}
			// Reached when the response is missing or failed. It still returns true, so the caller
			// does not fall back and the change simply stays logged as skipped.
			return true;
		}

		/// <summary>
		/// Service-side work: returns null on success, or an error message for an unknown menu.
		/// </summary>
		public static Func<string, bool, bool, string> Apply = (menu, on, legacy) =>
		{
			switch (menu)
			{
				case "spyware":
					if (on) RegistryUtils.CreateSpywareContextMenu(); else RegistryUtils.RemoveSpywareContextMenu(legacy);
					break;
				case "uninstall":
					if (on) RegistryUtils.CreateUninstallContextMenu(); else RegistryUtils.RemoveUninstallContextMenu(legacy);
					break;
				case "shredder":
					if (on) RegistryUtils.CreateShredderContextMenu(); else RegistryUtils.RemoveShredderContextMenu(legacy);
					break;
				default:
					return "not a SpyZooka menu";
			}
			return null;
		};

		public static string Handle(string menu, string option, string value)
		{
			if (Array.IndexOf(Menus, menu) < 0)
			{
				return "not a SpyZooka menu";
			}
			if (option != "on" && option != "off")
			{
				return "bad option";
			}
			// The option has already been narrowed to "on" or "off"; any value other than "legacy"
			// means false.
			return Apply(menu, option == "on", value == "legacy");
		}
	}

	/// <summary>
	/// The definition update, run by the service.
	/// </summary>
	public static class DefinitionsViaService
	{
		/// <summary>
		/// Builds the definition repositories, then blocks on UpdateDatabase and returns its
		/// result, because Handle answers synchronously.
		/// </summary>
		public static Func<bool, bool> Run = auto =>
		{
			var logger = new LoggerNLog();
			var spywareRepository = new FileSpywareDefinitionRepository(logger);
			var service = new Services.AppUpdate.DatabaseUpdateService(
				spywareRepository,
				new StartupOptimizerFilesRepository(spywareRepository, logger),
				new AppCleanerRepository(logger),
				new TrackingCookieRepository(logger, new CookieExclusionListService(new AppDataFolderUtils())),
				logger);
			return service.UpdateDatabase(auto).GetAwaiter().GetResult();
		};

		/// <summary>
		/// Returns null when the service isn't there, so the caller does the
		/// old in-process update.
		/// </summary>
		public static bool? Update(bool isAutoUpdate)
		{
			if (!JunkViaService.Active())
			{
				return null;
			}
			var response = JunkViaService.Send(new AdminRequest
			{
				Command = "UpdateDefinitions",
				Option = isAutoUpdate ? "auto" : "user"
			});
			// A missing response gives null so the caller falls back. Otherwise the result is true
			// only for an Ok answer reading "updated", so both "not updated" and failures give
			// false.
			return response == null ? null : (bool?)(response.Ok && response.Message == "updated");
		}

		/// <summary>
		/// Shared by every Handle call in this process, so only one update runs at a time.
		/// </summary>
		private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

		public static AdminResponse Handle(string option)
		{
			if (option != "auto" && option != "user")
			{
				return AdminResponse.Denied("bad option");
			}
			// Two manual updates at once would write over each other.
			if (!Gate.Wait(TimeSpan.FromMinutes(10)))
			{
				// A request that cannot get the gate within ten minutes is answered "busy" instead
				// of waiting longer.
				return AdminResponse.Failed("busy");
			}
			try
			{
				// Any exception from Run becomes a Failed response carrying the exception's type
				// name and message. The gate is released in every case.
				return AdminResponse.Success(Run(option == "auto") ? "updated" : "not updated");
			}
			catch (Exception ex)
			{
				return AdminResponse.Failed(ex.GetType().Name + ": " + ex.Message);
			}
			finally
			{
				Gate.Release();
			}
		}
	}

	/// <summary>
	/// Reading the disks' SMART data through the service.
	/// </summary>
	public static class DiskHealthViaService
	{
		/// <summary>
		/// Does the SMART read in the current process; Handle calls it on the service side.
		/// </summary>
		public static Func<List<DiskReading>> ReadHere = DiskHealthService.ReadDrivesHere;

		/// <summary>
		/// Returns null whether the service is absent, refuses, sends an empty message or sends
		/// text that is not a JSON list of readings; callers cannot tell these cases apart.
		/// </summary>
		public static List<DiskReading> Read()
		{
			if (!JunkViaService.Active())
			{
				return null;
			}
			var response = JunkViaService.Send(new AdminRequest { Command = "ReadDiskHealth" });
			if (response == null || !response.Ok || string.IsNullOrEmpty(response.Message))
			{
				return null;
			}
			try
			{
				return JsonConvert.DeserializeObject<List<DiskReading>>(response.Message);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static AdminResponse Handle()
		{
			// A null read is sent as an empty list, so the client receives "[]" and Read returns
			// an empty list rather than null.
			var readings = ReadHere() ?? new List<DiskReading>();
			return AdminResponse.Success(JsonConvert.SerializeObject(readings));
		}
	}

	/// <summary>
	/// The Pro features that read or change system state. The feature code
	/// registers its handlers, so the service serves the version of the
	/// feature that's there rather than carrying a copy.
	/// </summary>
	public static class ProFeaturesViaService
	{
		/// <summary>
		/// These names serve as the request's Name and as keys for the handlers.
		/// </summary>
		public const string NetMon = "netmon";
		public const string Game = "game";
		public const string Secrets = "secrets";

		/// <summary>
		/// Handlers are per feature, registered once by whoever owns the
		/// feature. They take the same action and value the wire carries.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Func<string, string, Tuple<bool, string>>> _handlers = new ConcurrentDictionary<string, Func<string, string, Tuple<bool, string>>>(StringComparer.Ordinal);

		/// <summary>
		/// A later registration for the same feature replaces the earlier one. Keys match by
		/// ordinal, case-sensitive comparison.
		/// </summary>
		public static void Register(string feature, Func<string, string, Tuple<bool, string>> handler)
		{
			_handlers[feature] = handler;
		}

		public static AdminResponse Handle(string feature, string action, string value)
		{
			// An unknown feature is refused here rather than reaching anything
			// elevated.
			if (string.IsNullOrEmpty(feature) || !_handlers.TryGetValue(feature, out var handler))
			{
				return AdminResponse.Denied("unknown feature");
			}
			// A null action reaches the handler as an empty string, while the value passes through
			// unchanged. Item1 chooses Success or Denied, and Item2 becomes the message in both
			// cases.
			var outcome = handler(action ?? "", value);
			return outcome.Item1 ? AdminResponse.Success(outcome.Item2) : AdminResponse.Denied(outcome.Item2);
		}

		/// <summary>
		/// Client side. Null when the answer isn't there: the service isn't
		/// running or refused, and the caller falls back to doing the work
		/// itself.
		/// </summary>
		public static string Ask(string feature, string action, string value, out string error)
		{
			error = null;
			// When AdminChannel.InService is true, nothing is sent and the call fails with
			// "service".
			if (AdminChannel.InService)
			{
				error = "service";
				return null;
			}
			var response = JunkViaService.Send(new AdminRequest
			{
				Command = "ProFeature",
				Name = feature,
				Option = action,
				Value = value
			});
			if (response == null)
			{
				error = "service";
				return null;
			}
			// On a refusal, error holds the service's message, or the response code when there is
			// no message. This keeps a refusal distinguishable from the "service" error for a
			// missing answer.
			if (!response.Ok)
			{
				error = response.Message ?? response.Code.ToString();
				return null;
			}
			// An Ok answer with no message returns an empty string, so null always means failure.
			return response.Message ?? "";
		}
	}
}
