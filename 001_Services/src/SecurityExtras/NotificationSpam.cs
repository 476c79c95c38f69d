/*
 * Finds sites that are allowed to show push notifications in Chromium-based browsers and Firefox,
 * rates each one offline, and can revoke one permission. Read walks Chromium profile Preferences
 * JSON and Firefox permissions.sqlite and builds a NotificationSite for each allowed origin, with
 * the domain already rated. Rate checks the user's SpamDomains, then shipped definition lists
 * seeded from TopSites and an embedded resource, then name heuristics. Remove needs the browser
 * closed, backs up the file through a rescue transaction, and deletes the entry by its stored key.
 */
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using Services.Rescue;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Services.Localization;

namespace Services.SecurityExtras {
	public class NotificationSite {
		public string Browser { get; set; }
		public string Profile { get; set; }
		public string Origin { get; set; }
		/// <summary>
		/// Profile holds the path of the Preferences or permissions.sqlite file itself, which
		/// Remove backs up and edits.
		/// </summary>
		public string Domain { get; set; }
		/// <summary>Looks fine / Unknown / Spam.</summary>
		public string Rating { get; set; }
		/// <summary>Key inside the origin map for this origin, for targeted removal.</summary>
		public string PrefsKey { get; set; }
	}
	/// <summary>
	/// Push-notification permission is a second way ads arrive, and it is a browser <i>permission</i>:
	/// would-you-like-to-receive fakes are pages that got notifications allowed, not separate
	/// shortcuts. These sites then nag daily until the permission is removed.
	/// </summary>
	public class NotificationSpam {
		private static List<string> _seedSafe;
		private static List<string> _seedSpam;
		private static readonly object _seedGate = new object();
		/// <summary>
		/// Runs once per process under a lock. The safe list starts with TopSites, and the embedded
		/// resource adds lines prefixed "safe " or "spam "; other lines are ignored. If the
		/// resource is missing or fails to read, only TopSites is kept, and the lists are still set
		/// so there is no retry.
		/// </summary>
		private static void LoadSeed() {
			lock (_seedGate) {
				if (_seedSafe != null) return;
				var safeL = new List<string>(TopSites);
				var spamL = new List<string>();
				try {
					var asm = typeof(NotificationSpam).Assembly;
					var n = asm.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("notification-sites.txt", StringComparison.OrdinalIgnoreCase));
					if (n != null) using (var r = new StreamReader(asm.GetManifestResourceStream(n)))
					for (string l; (l = r.ReadLine()) != null;) {
						if (l.StartsWith("safe ")) safeL.Add(l.Substring(5).Trim());
						else if (l.StartsWith("spam ")) spamL.Add(l.Substring(5).Trim());
					}
				} catch (Exception) { }
				_seedSafe = safeL;
				_seedSpam = spamL;
			}
		}
		/// <summary>
		/// Checked before the shipped lists; an entry matches itself and its subdomains.
		/// </summary>
		public System.Collections.Generic.HashSet<string> SpamDomains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Any name other than Chrome, Edge, Brave or Opera, including "Firefox", is checked
		/// against the "firefox" process.
		/// </summary>
		public Func<string, bool> BrowserRunning { get; set; } = b => Process.GetProcessesByName(b == "Chrome" ? "chrome" : b == "Edge" ? "msedge" : b == "Brave" ? "brave" : b == "Opera" ? "opera" : "firefox").Length > 0;

		/// <summary>Well-known sites, seeded into the safe list.</summary>
		public static readonly string[] TopSites = new[] {
			"google.com", "youtube.com", "microsoft.com", "facebook.com", "twitter.com", "x.com", "linkedin.com",
			"whatsapp.com", "web.whatsapp.com", "outlook.com", "live.com", "office.com", "slack.com", "discord.com",
			"reddit.com", "amazon.com", "messenger.com", "instagram.com", "teams.microsoft.com", "zoom.us",
			"gmail.com", "calendar.google.com", "nytimes.com", "bbc.com", "cnn.com" };
		/// <summary>Words that notification-spam domains give themselves away with.</summary>
		static readonly Regex SpamWords = new(@"(captcha|robot|human|allow|clickallow|push|notif|prize|winner|reward|newsalert|news-alert|alerts?\d|verify|check-?you|pleaseallow|press-allow|click-?here)", RegexOptions.IgnoreCase);
		static readonly Regex CheapTld = new(@"\.(xyz|top|club|online|site|space|icu|buzz|live|work|click|link|fun|monster|cfd|sbs|bond|rest|quest|today|life|world|best|pw|tk|ml|ga|cf|gq)$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Walks parent domains but never tests a bare TLD. For "a.b.com" it tests "a.b.com", then
		/// "b.com", then stops before "com". A single-label input such as "com" is tested only as
		/// itself.
		/// </summary>
		static bool InSet(HashSet<string> set, string d) {
			string cur = d;
			while (!string.IsNullOrEmpty(cur)) { if (set.Contains(cur)) return true; var i = cur.IndexOf('.'); if (i < 0) return false; cur = cur.Substring(i + 1); if (cur.IndexOf('.') < 0) return false; }
			return false;
		}
		/// <summary>Rated offline against lists shipped in the client: no network at request time.</summary>
		public string Rate(string domain) {
			var d = (domain ?? "").ToLowerInvariant();
			LoadSeed();
			// "ads.spam.net" matches a SpamDomains entry "spam.net" through the "." + suffix
			// check, while "notspam.net" does not.
			if (SpamDomains.Contains(d) || SpamDomains.Any(s => d.EndsWith("." + s, StringComparison.OrdinalIgnoreCase))) return "Spam";
			if (InSet(Services.Definitions.DefinitionLists.NotificationSpamDomains(_seedSpam), d)) return "Spam";
			if (InSet(Services.Definitions.DefinitionLists.NotificationSafeDomains(_seedSafe), d)) return "Looks fine";
			var name = d.Split('.')[0];
			// A spam word alone is not enough on the full domain. "win-prize.xyz" is spam through
			// "prize" plus the ".xyz" TLD, and "newsalert24.com" through "newsalert" plus two
			// digits.
			if (SpamWords.IsMatch(d) && (CheapTld.IsMatch(d) || Regex.IsMatch(d, @"\d{2,}"))) return "Spam";
			// On the first label alone a spam word is enough: "pushme.example.com" has the label
			// "pushme", which contains "push".
			if (SpamWords.IsMatch(name)) return "Spam";
			return "Unknown";
		}

		static string DomainOf(string origin) {
			// Chrome keeps exact origins ("[*.]url.domain.com:443"): strip those markers first or every site comes out as "*"
			var host = Regex.Match(origin ?? "", @"^(?:https?://)?(?:\[\*\.\])?([^:/,]+)").Groups[1].Value.ToLowerInvariant();
			return host;
		}

		/// <summary>Chromium keeps notification permissions in each profile's Preferences; Firefox in permissions.sqlite.</summary>
		public List<NotificationSite> Read(string localAppData = null, string roamingAppData = null, bool firefox = true) {
			var found = new List<NotificationSite>();
			localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			roamingAppData = roamingAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			foreach (var b in new[] { ("Chrome", Path.Combine(localAppData, "Google\\Chrome\\User Data")),
									  ("Edge", Path.Combine(localAppData, "Microsoft\\Edge\\User Data")),
									  ("Brave", Path.Combine(localAppData, "BraveSoftware\\Brave-Browser\\User Data")),
									  ("Opera", Path.Combine(roamingAppData, "Opera Software\\Opera Stable")) }) {
				if (!Directory.Exists(b.Item2)) continue;
				// Opera keeps its permissions in the single root profile, not per Default/Profile N
				foreach (var prof in b.Item1 == "Opera"
					? new[] { b.Item2 } : Directory.GetDirectories(b.Item2).Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile "))) {
					var prefs = Path.Combine(prof, "Preferences");
					try {
						if (!File.Exists(prefs)) continue;
						// Read with sharing so a Preferences file held open by a running browser
						// can still be parsed. A bad file skips that profile only.
						var json = JObject.Parse(ReadShared(prefs));
						var notif = json.SelectToken("profile.content_settings.exceptions.notifications") as JObject;
						foreach (var p in notif?.Properties() ?? Enumerable.Empty<JProperty>()) {
							if (p.Value["setting"]?.Value<int>() != 1) continue; // 1 = ALLOW
							var origin = p.Name.Split(',')[0];
							var dom = DomainOf(origin);
							found.Add(new NotificationSite { Browser = b.Item1, Profile = prefs, Origin = origin, Domain = dom, Rating = Rate(dom), PrefsKey = p.Name });
						}
					} catch (Exception) { }
				}
			}
			var fx = Path.Combine(roamingAppData, "Mozilla\\Firefox\\Profiles");
			foreach (var prof in firefox && Directory.Exists(fx) ? Directory.GetDirectories(fx) : new string[0]) {
				var db = Path.Combine(prof, "permissions.sqlite");
				if (!File.Exists(db)) continue;
				// Only allowed entries (permission=1) are read, and Firefox origins double as
				// PrefsKey.
				SQLiteUtils.ReadInPlace(db, "SELECT origin FROM moz_perms WHERE type='desktop-notification' AND permission=1",
					r => { var origin = r.GetString(0); var dom = DomainOf(origin); found.Add(new NotificationSite { Browser = "Firefox", Profile = db, Origin = origin, Domain = dom, Rating = Rate(dom), PrefsKey = origin }); });
			}
			return found;
		}

		public bool Remove(NotificationSite s, Services.Rescue.RescueCenter rc, out string message) {
			message = null;
			// Returns false with a localized close-the-browser message, and leaves the file
			// untouched.
			if (BrowserRunning(s.Browser)) { message = Loc.F("Engine.NotifSpam.CloseBrowser", s.Browser); return false; }
			// Without a RescueCenter, tx is null and no backup is taken.
			var tx = rc?.Begin("Notification spam", RescueTitle.Of("Engine.Rescue.NotificationsStopped", s.Domain, s.Browser));
			try {
				// Backed up before any edit so the rescue entry can restore it. Commit runs in
				// finally, so it runs even if the edit throws.
				tx?.BackupFile(s.Profile);
				if (s.Browser == "Firefox") {
					using (var c = new SQLiteConnection("Data Source=" + s.Profile)) {
						c.Open();
						using (var cmd = new SQLiteCommand("DELETE FROM moz_perms WHERE type='desktop-notification' AND origin=@o", c)) { cmd.Parameters.AddWithValue("@o", s.Origin); cmd.ExecuteNonQuery(); }
					}
					// Releases pooled connections so the sqlite file is not left open after the
					// delete.
					SQLiteConnection.ClearAllPools();
				} else {
					var json = JObject.Parse(File.ReadAllText(s.Profile));
					((json.SelectToken("profile.content_settings.exceptions.notifications") as JObject))?.Remove(s.PrefsKey);
					// The whole Preferences document is rewritten compactly; a missing
					// notifications object or key leaves the content unchanged but still rewrites
					// the file.
					File.WriteAllText(s.Profile, json.ToString(Newtonsoft.Json.Formatting.None));
				}
				message = Loc.F("Engine.NotifSpam.Done", s.Domain);
				return true;
			} finally { tx?.Commit(); }
		}
		/// <summary>
		/// Opens with ReadWrite and Delete sharing so another process holding the file does not
		/// block the read.
		/// </summary>
		static string ReadShared(string f) { using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sr = new StreamReader(fs)) return sr.ReadToEnd(); }
	}
}
