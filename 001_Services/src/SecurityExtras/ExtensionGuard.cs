using Newtonsoft.Json.Linq;
using Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Definitions;
using Services.Rescue;

namespace Services.SecurityExtras {
	public class ExtensionSnapshot {
		public string Key { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
		public string UpdateUrl { get; set; }
		public List<string> Permissions { get; set; } = new List<string>();
		/// <summary>The extension's developer; null when unknown.</summary>
		public string Owner { get; set; }
	}
	public class ExtensionChange {
		public ExtensionSnapshot Before, After;
		public bool OwnerChanged, UpdateUrlChanged;
		/// <summary>Broad permissions that were not asked for before.</summary>
		public List<string> NewBroadPermissions = new List<string>();
		public string Summary => (OwnerChanged ? Loc.F("Engine.ExtChange.NewOwner", After.Owner ?? Loc.T("Engine.ExtChange.UnknownDeveloper")) : "")
			+ (NewBroadPermissions.Count > 0 ? Loc.F("Engine.ExtChange.Now", string.Join(Loc.T("Engine.Trust.JoinList"), NewBroadPermissions.Select(Plain)))
				: UpdateUrlChanged ? Loc.T("Engine.ExtChange.NewUpdateUrl") : "");
		static string Plain(string p) => p == "<all_urls>" || p.Contains("*://*/") ? Loc.T("Engine.ExtChange.Perm.AllSites") : p == "webRequest" ? Loc.T("Engine.ExtChange.Perm.WebRequest") : p == "nativeMessaging" ? Loc.T("Engine.ExtChange.Perm.NativeMessaging") : p == "management" ? Loc.T("Engine.ExtChange.Perm.Management") : p;
	}
}
