/*
 * Keeps a short list of checkout tokens inside the service and polls the license server for each
 * one until one comes back paid. Add puts a token on the list with a deadline. Each Tick drops
 * expired entries and stops when the flag is off or the PC is already Pro; otherwise it calls
 * Lookup for each token outside the lock. The first code found is written to the paid file, the
 * list is cleared and WakeApp is called; ReadPaid reads that file and later ticks prune it. The
 * list and _busy are guarded by _gate, and every change to the list is saved to the state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Utils;

namespace Services.Utils
{
    // One checkout that has been paid for: the code the server handed out, and where the checkout came from.
    public sealed class PaidCheckout
    {
        public string Code = "";
        public string Source = "";
        /// <summary>
        /// Set from UtcNow when the code is saved; CleanPaidFile deletes the file once this is more
        /// than a day old.
        /// </summary>
        public DateTime Utc;
    }

    // The service's watch for a paid checkout: a bounded set of tokens, each watched for a while after its page opened, so the app doesn't have to be running.
    //
    // Like the checkout handoff it acts on, this runs off a flag.
    public sealed class CheckoutWatcher
    {
        public const int MaxTokens = 5;

        private sealed class Item
        {
            public string Token = "";
            public string Source = "";
            public DateTime UntilUtc;
        }

        private readonly List<Item> _items = new List<Item>();
        private readonly object _gate = new object();
        /// <summary>
        /// True while a Tick is querying the server outside the lock, so an overlapping Tick
        /// returns at once.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Replaceable hooks. The default WatchOn and IsPro turn exceptions into false, and IsPro
        /// counts only a VALID_CODE status as Pro.
        /// </summary>
        public Func<string, string, LookupAnswer> Lookup = (t, m) => new ActivationLookup().ByCheckoutToken(t, m);
        public Func<string> MachineId = () => new SubscriptionUtils().MachineIdForLicenseServer();
        public Func<bool> WatchOn = () => { try { return FeatureFlags.IsOn(CheckoutHandoff.Feature); } catch (Exception) { return false; } };
        public Func<bool> IsPro = () => { try { return new SubscriptionUtils().getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE; } catch (Exception) { return false; } };
        public Action<string> Log = s => { };
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public Action WakeApp;
        // How long one token stays watched after its checkout opens.
        public static TimeSpan WatchFor = TimeSpan.FromMinutes(15);

        public static string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "checkout-watch.json");
        // What was won. Redeeming it is the app's job.
        public static string PaidFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "checkout-paid.json");

        public int Count { get { lock (_gate) { return _items.Count; } } }

        // A page has just opened a checkout: watch it for the rest of its window. A token already being watched starts its 15 minutes again; anything else becomes one of the five (the oldest goes).
        public bool Add(string source, string token)
        {
            if (!CheckoutHandoff.IsToken(token) || !CheckoutHandoff.IsSource(source)) return false;
            if (!WatchOn())
            {
                Log("[Checkout] watch is off (" + CheckoutHandoff.Feature + " / old license server): not watching the checkout from " + source);
                return false;
            }
            lock (_gate)
            {
                var until = UtcNow() + WatchFor;
                // A refreshed token keeps its place in the list, so the trimming below follows the
                // order tokens were first added, not their last refresh. Example: with five
                // watched, adding a sixth makes six, and the item at index 0 is removed.
                var existing = _items.FirstOrDefault(x => x.Token == token);
                if (existing != null) existing.UntilUtc = until; else _items.Add(new Item { Token = token, Source = source, UntilUtc = until });
                while (_items.Count > MaxTokens) _items.RemoveAt(0);
                SaveState();
            }
            Log("[Checkout] watching the checkout from " + source + " for " + WatchFor.TotalMinutes + " minutes");
            return true;
        }

        // One pass of the service's clock: drop what has run out, and if anything is left ask the server. Stops the moment there is a code or no reason to be asking — the switch is off, or this PC is Pro. No-ops while an ask is in flight.
        public void Tick()
        {
            try
            {
                CleanPaidFile();
                List<Item> watching;
                lock (_gate)
                {
                    if (_busy) return;
                    var now = UtcNow();
                    foreach (var x in _items.Where(x => x.UntilUtc <= now).ToList()) { _items.Remove(x); Log("[Checkout] stopped watching the checkout from " + x.Source + " (15 minutes passed)"); }
                    // Saved here because expiry may have just emptied the list. The flag and Pro
                    // checks are reached only when something is still left to ask about.
                    if (_items.Count == 0) { SaveState(); return; }
                    if (!WatchOn()) { Clear("watch is off"); return; }
                    if (IsPro()) { Clear("this PC is Pro"); return; }
                    // The snapshot and the _busy flag let the network calls below run without
                    // holding _gate, so Add is not blocked meanwhile; the finally below clears
                    // _busy even when a lookup throws.
                    watching = _items.ToList();
                    _busy = true;
                }
                try
                {
                    var machine = MachineId();
                    foreach (var x in watching)
                    {
                        LookupAnswer a;
                        // A null answer and a thrown exception both become LookupAnswer.Offline;
                        // whenever an answer has no code the loop moves on to the next token.
                        try { a = Lookup(x.Token, machine) ?? LookupAnswer.Offline; }
                        catch (Exception) { a = LookupAnswer.Offline; }
                        if (!a.HasCode) continue;
                        // One paid token ends the whole watch: the code is saved, every token is
                        // dropped, the app is woken if a WakeApp hook is set, and the loop stops.
                        SavePaid(new PaidCheckout { Code = a.Code, Source = x.Source, Utc = UtcNow() });
                        lock (_gate) { Clear("paid (" + x.Source + "): code handed to DraleRel"); }
                        try { WakeApp?.Invoke(); } catch (Exception) { }
                        break;
                    }
                }
                finally { lock (_gate) _busy = false; }
            }
            catch (Exception e) { Log("[Checkout] check failed: " + e.GetType().Name); }
        }

        /// <summary>
        /// Changes _items without taking the lock, so callers must already hold _gate, as every
        /// call in Tick does.
        /// </summary>
        private void Clear(string why)
        {
            _items.Clear();
            SaveState();
            Log("[Checkout] stopped watching: " + why);
        }

        // Written after every change — an empty list when there is nothing to watch.
        private void SaveState()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                // Only each item's source and deadline are written, wrapped as {"watching":[...]},
                // not the token itself; write failures are ignored.
                File.WriteAllText(StateFile, JsonConvert.SerializeObject(new { watching = _items.Select(x => new { source = x.Source, untilUtc = x.UntilUtc }).ToList() }));
            }
            catch (Exception) { }
        }

        private void SavePaid(PaidCheckout p)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PaidFile));
                File.WriteAllText(PaidFile, JsonConvert.SerializeObject(p));
            }
            catch (Exception e) { Log("[Checkout] couldn't save the paid checkout: " + e.GetType().Name); }
        }

        // One that went stale, holds no code, or landed on a PC that's Pro by then isn't for the app to redeem; remove it here.
        private void CleanPaidFile()
        {
            try
            {
                if (!File.Exists(PaidFile)) return;
                var p = ReadPaid();
                // ReadPaid returns null for a file it can't parse or whose code doesn't match, so
                // those files are deleted too. A file with no Utc reads as DateTime.MinValue and
                // so counts as stale.
                if (p == null || IsPro() || UtcNow() - p.Utc > TimeSpan.FromDays(1)) File.Delete(PaidFile);
            }
            catch (Exception) { }
        }

        // The paid checkout this PC holds, if there is one. None when there is no file or it doesn't hold a license code.
        public static PaidCheckout ReadPaid()
        {
            try
            {
                if (!File.Exists(PaidFile)) return null;
                var p = JsonConvert.DeserializeObject<PaidCheckout>(File.ReadAllText(PaidFile));
                // The code must be a 9 followed by 19 more digits, 20 in all. Anything else,
                // including a null Code, gives null as though there were no file.
                return p != null && Regex.IsMatch(p.Code ?? "", "^9[0-9]{19}$") ? p : null;
            }
            catch (Exception) { return null; }
        }
    }
}
