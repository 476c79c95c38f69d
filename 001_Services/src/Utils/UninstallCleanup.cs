/*
 * Runs a fixed list of teardown steps and returns a log with one line per step, ending in ok or
 * the exception message. Every step goes through the same wrapper, so a failure is recorded and
 * the next step still runs. Some steps also add their own lines, such as removal counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Blocker;
using Services.BackgroundApps;
using Services.Modes;
using Services.NetworkMonitor;
using Services.Ransomware;
using Services.Rescue;
using Services.SecretsGuard;
using Services.SecurityExtras;

namespace Services.Utils
{
    // Runs just before an uninstall deletes the files: lift every piece of
    // protection and put back anything that would otherwise be left behind —
    // self-protection off, Lock Mode off, Ransomware Shield's decoys removed
    // and its folder protection undone, Game/Battery Mode's changes undone,
    // sleeping apps woken, Network Monitor firewall rules and Secrets Guard
    // decoys removed. Each step is logged on its own; one failing step does
    // not stop the rest.
    public static class UninstallCleanup
    {
        public static List<string> Run()
        {
            var log = new List<string>();
            // step catches every exception, so the returned list is the only place a failure
            // shows.
            Action<string, Action> step = (what, a) =>
            {
                try { a(); log.Add(what + ": ok"); }
                catch (Exception ex) { log.Add(what + ": " + ex.Message); }
            };

            // First, so nothing racing this cleanup can re-protect behind it.
            step("self-protection off", () => new SelfProtection().MarkUninstalling());
            // Lock Mode is turned off only when its saved state says it is on.
            step("Lock Mode off", () => { var g = new LockModeGuard(); if (g.Load().On) g.TurnOff("DraleRel uninstalled"); });
            // Stops the tripwire first, then removes the decoys from the folders that the saved
            // settings resolve to.
            step("Ransomware Shield decoys", () => { var s = new RansomwareShield(); s.StopTripwire(); s.RemoveDecoys(s.EffectiveFolders(s.LoadSettings())); });
            // Undoes every Ransomware Shield entry that is not yet undone; an Undo that throws
            // is logged and the entries after it are still undone.
            step("Ransomware Shield folder protection", () => { var r = new RescueCenter(); foreach (var e in r.List().Where(e => e.Category == "Ransomware Shield" && !e.Undone)) { try { r.Undo(e.Id); } catch (Exception ex) { log.Add("Ransomware Shield folder protection " + e.Id + ": " + ex.Message); } } });
            step("Game/Battery Mode", () => new ModesService().RestoreLeftovers());
            step("wake sleeping apps", () => new AutoSleep().WakeAll());
            // The count line is added inside the step, so it appears before that step's ok line.
            step("Network Monitor firewall rules", () => log.Add("removed " + FirewallBlock.RemoveAll() + " rules"));
            // Each message from the decoy removal becomes its own log line as it arrives.
            step("Secrets Guard decoys", () => log.Add("removed " + SecretDecoys.RemoveAll(s => log.Add(s)) + " decoys"));
            return log;
        }
    }
}
