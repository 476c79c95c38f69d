/*
 * Dispatches each request from the admin channel to privileged work, once it has checked who sent
 * it. Handle refuses empty requests. It also refuses callers whose image verdict isn't allowed and
 * callers without a SID. Cleanup, repair, mode, file and feature commands go to HandleJunk and
 * take no lock. Task, settings and license commands go to HandleAllowed under one of two locks, so
 * task commands wait only for each other. Most work runs through settable delegates that default
 * to the real helpers. Every outcome, thrown exceptions included, is logged and returned as an
 * AdminResponse.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.ServiceProcess;

using Services.Utils;
namespace Services.Admin
{
    public class AdminCommandHandler
    {
        /// <summary>
        /// Has no default, and the task commands dereference it, so it must be set before
        /// RegisterTask, DeleteTask or EnsureTasks can arrive.
        /// </summary>
        public ITaskBackend Tasks { get; set; }
        /// <summary>
        /// Holds the last registered definition for each task name. RegisterTask compares against
        /// it and EnsureTasks repairs from it.
        /// </summary>
        public TaskDefinitionStore Store { get; set; } = new TaskDefinitionStore();
        public Func<string, string, string> SetHklmValue { get; set; } = MachineSettings.SetValue;
        public Func<string> EnsureServiceAutomatic { get; set; } = () => Services.Admin.ServiceSelfConfig.EnsureAutomatic(null);
        /// <summary>
        /// The default always returns null, which the FixAcl case reports as success.
        /// </summary>
        public Func<string, string> FixAcl { get; set; } = t => { Services.Utils.FileUtils.SecureUpdateFolder(); return null; };
        public Func<string> MigrateLegacyMachineKey { get; set; } = LegacyMachineKey.Migrate;
        public Func<string, long?, string> SetLicenseState { get; set; } = LicenseStateStore.Set;
        public Func<string, long?> GetLicenseState { get; set; } = LicenseStateStore.Get;
        /// <summary>
        /// Runs with CancellationToken.None, so a measure that has started always runs to its end.
        /// The same holds for the clean below.
        /// </summary>
        public Func<MachineJunk.Rule, string, Tuple<uint, long>> MeasureJunkWork { get; set; } =
            (rule, p) => MachineJunk.Measure(rule, p, System.Threading.CancellationToken.None);
        public Func<MachineJunk.Rule, string, ShredType, Tuple<uint, List<string>>> CleanJunkWork { get; set; } =
            (rule, p, s) => MachineJunk.Clean(rule, p, s, System.Threading.CancellationToken.None);
        public Func<string, string, string, string> FixRegistryWork { get; set; } = MachineRegistry.Fix;
        public Func<string, string, AdminResponse> SecurityFixWork { get; set; } =
            (id, option) => SecurityFixViaService.Handle(id, option, null);
        public Func<string, AdminResponse> PersistenceWork { get; set; } =
            id => PersistenceViaService.Handle(id);
        public Func<string, AdminResponse> RuntimeWork { get; set; } =
            ids => DllsViaService.Handle(ids);
        public Func<string, AdminResponse> DriversWork { get; set; } =
            ids => DriversViaService.Handle(ids);
        public string InstallFolder { get; set; }
        /// <summary>
        /// May stay null. RecheckLicense then answers Failed "not available".
        /// </summary>
        public Action<string> RecheckLicense { get; set; }
        /// <summary>
        /// May stay null. WatchCheckout then answers Failed "not available".
        /// </summary>
        public Func<string, string, bool> WatchCheckout { get; set; }
        public Action<string> Log { get; set; } = _ => { };
        /// <summary>
        /// The one clock for the EnsureTasks throttle, the license-state rules and the SavedUtc of
        /// stored tasks.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// MinValue, together with a null _lastReport, means the first EnsureTasks always runs a
        /// repair.
        /// </summary>
        private DateTime _lastEnsure = DateTime.MinValue;
        /// <summary>
        /// Serializes every HandleAllowed command except the three task commands. HandleJunk
        /// commands take neither lock.
        /// </summary>
        private readonly object _lock = new object();
        // Task commands are serialized on their own lock.
        private readonly object _taskLock = new object();
        /// <summary>
        /// Once set it is never cleared, so the path-only note is logged only once per handler
        /// instance.
        /// </summary>
        private bool _pathOnlyLogged;
        // last repair report
        private TaskRepair.Report _lastReport;
        private void LogPathOnlyOnce(string why)
        {
            if (_pathOnlyLogged) return;
            _pathOnlyLogged = true;
            Log($"[Admin] note: {why}");
        }
        /// <summary>
        /// Picks _taskLock in Handle, so a long repair doesn't hold up settings or license
        /// commands.
        /// </summary>
        internal static bool IsTaskCommand(string c) =>
            c == "RegisterTask" || c == "DeleteTask" || c == "EnsureTasks";
        public AdminResponse Handle(AdminRequest r, AdminCaller caller)
        {
            if (r == null || string.IsNullOrEmpty(r.Command))
                return AdminResponse.Denied("empty request");

            // Uses the verdict the pipe server already computed when one is present. Otherwise the
            // image is checked here against InstallFolder, and a null caller counts as WrongFile.
            // The out why replaces VerdictWhy only when that check runs.
            var why = caller?.VerdictWhy;
            var verdict = caller?.Verdict ?? (caller == null ? Services.Admin.CallerCheck.Result.WrongFile :
                Services.Admin.CallerCheck.Check(caller.ImagePath, InstallFolder, caller.SessionId, out why));
            // An allowed image is still refused when no SID was read from its token, because task
            // registration and the stored copies are keyed by caller.Sid.
            if (caller == null || string.IsNullOrEmpty(caller.Sid) ||
                !Services.Admin.CallerCheck.IsAllowed(verdict))
            {
                // Missing caller details are logged as "?" so that the refusal line is always
                // complete.
                Log($"[Admin] refused {r.Command} from {caller?.ImagePath ?? "?"} " +
                    $"({caller?.Account ?? "?"}, session {caller?.SessionId.ToString() ?? "?"}): {verdict}{(why != null ? " - " + why : "")}");
                return AdminResponse.Denied("caller not allowed");
            }
            // A path-only verdict still lets the command run. Only the note about it is logged.
            if (verdict == Services.Admin.CallerCheck.Result.AllowedPathOnly) LogPathOnlyOnce(why);

            switch (r.Command)
            {
                // These commands run outside both locks, so several of them can run at the same
                // time. An exception is logged and returned as Failed.
                case "MeasureJunk":
                case "CleanJunk":
                case "FixRegistry":
                case "RemoveSpyware":
                case "SecurityFix":
                case "RemovePersistence":
                case "InstallRuntime":
                case "InstallOptionalDrivers":
                case "SetStartupApproved":
                case "SetTaskEnabled":
                case "ModeService":
                case "ModeHoldValue":
                case "WriteDataFile":
                case "SetContextMenu":
                case "UpdateDefinitions":
                case "UninstallLeftovers":
                case "ReadDiskHealth":
                case "ProFeature":
                    try
                    {
                        var junk = HandleJunk(r, caller);
                        // ReadDiskHealth messages, and ProFeature messages over 200 characters,
                        // are logged only as their length. Any other message over 200 characters
                        // is cut to its first 200 plus "...". For example, a 250-character
                        // CleanJunk reply logs 200 characters and "...".
                        Log($"[Admin] {r.Command} {r.Name} {r.Value} {r.Pattern} for {caller.Account}: {junk.Code}" +
                            (junk.Message == null ? "" :
                             (r.Command == "ReadDiskHealth" || (r.Command == "ProFeature" && junk.Message.Length > 200))
                                 ? " - " + junk.Message.Length + " bytes"
                                 : " - " + (junk.Message.Length > 200 ? junk.Message.Substring(0, 200) + "..." : junk.Message)));
                        return junk;
                    }
                    catch (Exception ex)
                    {
                        Log($"[Admin] {r.Command} failed: {Describe(ex)}");
                        return AdminResponse.Failed(ex.GetType().Name + ": " + ex.Message);
                    }
            }

            var gate = IsTaskCommand(r.Command) ? _taskLock : _lock;
            lock (gate)
            {
                try
                {
                    var response = HandleAllowed(r, caller);
                    Log($"[Admin] {r.Command}{(r.Name != null ? $" '{r.Name}'" : "")} for {caller.Account}: {response.Code}" +
                        (response.Message != null ? $" - {response.Message}" : ""));
                    return response;
                }
                catch (Exception ex)
                {
                    Log($"[Admin] {r.Command} failed: {Describe(ex)}");
                    return AdminResponse.Failed(ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // For the log: the innermost exception, with the first frame of its stack trace.
        internal static string Describe(Exception ex)
        {
            // Follows InnerException to the end of the chain, then takes the first non-blank
            // trimmed line of that exception's stack trace. A result looks like "IOException: msg
            // (at X.Y())". Without a stack trace it has only the type and the message.
            Exception inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            var frame = (inner.StackTrace ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            return inner.GetType().Name + ": " + inner.Message + (frame.Length > 0 ? " (" + frame + ")" : "");
        }

        /// <summary>
        /// An ordered chain of checks in which each command returns from its own branch. Only
        /// MeasureJunk and CleanJunk fall through to the rule match at the end. The caller defaults
        /// to null, and only WriteDataFile reads it, treating null as not elevated.
        /// </summary>
        AdminResponse HandleJunk(AdminRequest r, AdminCaller caller = null)
        {
            if (r.Command == "UpdateDefinitions") return DefinitionsViaService.Handle(r.Option);
            if (r.Command == "UninstallLeftovers") return LeftoversViaService.Handle(r.Name, r.Option);
            if (r.Command == "ReadDiskHealth") return DiskHealthViaService.Handle(); // no args
            if (r.Command == "ProFeature") return ProFeaturesViaService.Handle(r.Name, r.Option, r.Value);
            if (r.Command == "SecurityFix") return SecurityFixWork(r.Name, r.Option);
            if (r.Command == "RemovePersistence") return PersistenceWork(r.Name);
            // The DLL/ driver repair: ids only.
            if (r.Command == "InstallRuntime" || r.Command == "InstallOptionalDrivers")
            {
                // Any Value, Pattern, Option or Xml is refused before any work starts, so Name is
                // the only input these repairs get.
                if (r.Value != null || r.Pattern != null || r.Option != null || r.Xml != null) return AdminResponse.Denied("IDs only");
                return r.Command == "InstallRuntime" ? RuntimeWork(r.Name) : DriversWork(r.Name);
            }
            if (r.Command == "SetContextMenu")
            {
                // The helpers in this method return null for success and a reason text otherwise,
                // and the reason becomes Denied.
                var why = ContextMenus.Handle(r.Name, r.Option, r.Value);
                return why == null ? AdminResponse.Success(null) : AdminResponse.Denied(why);
            }
            if (r.Command == "WriteDataFile")
            {
                // The "del" option hands null to the write check instead of the value. The ??
                // means DataFiles.Handle runs only when CheckWrite returns null, and either reason
                // becomes Denied.
                var why = ProtectionChanges.CheckWrite(r.Name, r.Option == "del" ? null : r.Value,
                    caller != null && caller.Elevated) ?? DataFiles.Handle(r.Name, r.Value, r.Option);
                return why == null ? AdminResponse.Success(null) : AdminResponse.Denied(why);
            }
            if (r.Command == "ModeService") return ModesViaService.HandleService(r.Name, r.Option);
            if (r.Command == "ModeHoldValue") return ModesViaService.HandleHold(r.Name, r.Pattern, r.Value);
            if (r.Command == "SetStartupApproved" || r.Command == "SetTaskEnabled")
            {
                var why = r.Command == "SetStartupApproved"
                    ? MachineStartup.Set(r.Value, r.Pattern, r.Option)
                    : MachineStartup.SetTaskEnabled(r.Value, r.Option);
                return why == null ? AdminResponse.Success(null) : AdminResponse.Denied(why);
            }

            if (r.Command == "RemoveSpyware")
            {
                ShredType how;
                // The deletion method is checked before anything is removed, so an unknown Option
                // is Denied with nothing touched.
                if (!MachineJunk.IsAllowedShred(r.Option, out how))
                    return AdminResponse.Denied("deletion method not allowed");
                string error;
                var result = MachineSpyware.Remove(r.Value, how, out error);
                // Removed and InUse are both Success, told apart by the "removed|" or "inuse|"
                // prefix followed by the error text, which may be empty.
                if (result == MachineSpyware.Outcome.Removed) return AdminResponse.Success("removed|" + error);
                if (result == MachineSpyware.Outcome.InUse) return AdminResponse.Success("inuse|" + error);
                // Refused becomes Denied, and any other outcome becomes Failed.
                return result == MachineSpyware.Outcome.Refused
                    ? AdminResponse.Denied(error)
                    : AdminResponse.Failed(error);
            }

            if (r.Command == "FixRegistry")
            {
                var why = FixRegistryWork(r.Name, r.Value, r.Pattern);
                if (why == null) return AdminResponse.Success(null);
                // The prefix picks the code. For example, "couldn't open key" becomes Failed,
                // while any other reason becomes Denied.
                return why.StartsWith("couldn't") ? AdminResponse.Failed(why) : AdminResponse.Denied(why);
            }

            string problem;
            // Match turns Name, Value, Pattern and Subfolders into a rule. A null rule means the
            // request is refused, with the problem as its reason.
            var rule = MachineJunk.Match(r.Name, r.Value, r.Pattern, r.Subfolders, out problem);
            if (rule == null) return AdminResponse.Denied(problem);

            if (r.Command == "MeasureJunk")
            {
                var size = MeasureJunkWork(rule, r.Pattern);
                // The two measured numbers are joined with "|", for example "12|4096".
                return AdminResponse.Success(size.Item1 + "|" + size.Item2);
            }

            // The rule is matched before the deletion method is checked, so a bad target is
            // reported ahead of a bad method.
            ShredType how2;
            if (!MachineJunk.IsAllowedShred(r.Option, out how2))
                return AdminResponse.Denied("deletion method not allowed");
            var result2 = CleanJunkWork(rule, r.Pattern, how2);
            // The count comes first and each returned line follows on its own line. For example, 3
            // with entries a and b gives "3\na\nb".
            return AdminResponse.Success(result2.Item1 + (result2.Item2.Count > 0 ? "\n" + string.Join("\n", result2.Item2) : ""));
        }

        AdminResponse HandleAllowed(AdminRequest r, AdminCaller caller)
        {
            switch (r.Command)
            {
                case "Ping":
                    return AdminResponse.Success("pong");

                case "RegisterTask":
                    {
                        string why;
                        // The XML policy runs before the scheduler check, so refused XML is Denied
                        // even while the scheduler is down.
                        if (!AdminPolicy.IsAllowedTaskXml(r.Name, r.Xml, InstallFolder, out why))
                            return AdminResponse.Denied(why);
                        if (!Tasks.SchedulerRunning)
                            return AdminResponse.Failed("Task Scheduler is not running");

                        // The Exe and Args saved below are read from the offered XML, not from
                        // toWrite.
                        var shape = AdminPolicy.ReadTaskXml(r.Xml);

                        // If only the start differs from the stored copy of the same user, the stored copy is kept.
                        var stored = Store.Get(r.Name);
                        string toWrite = r.Xml;
                        // A stored copy is reused only for the same SID, so one user's definition
                        // is never registered for another.
                        if (stored != null && stored.Sid == caller.Sid &&
                            AdminPolicy.SameExceptStart(stored.Xml, r.Xml))
                            toWrite = stored.Xml;

                        // Same definition and a healthy task - nothing to do.
                        if (stored != null && stored.Xml == toWrite && stored.Sid == caller.Sid)
                        {
                            // Only a healthy task with a matching action skips registration. Any
                            // other probe result re-registers the identical definition.
                            var probe = Tasks.Probe(r.Name);
                            if (probe.Health == TaskHealth.Ok && TaskRepair.SameAction(probe, stored))
                                return AdminResponse.Success("unchanged");
                        }

                        // Registers under the caller's account and SID. On error the store is left
                        // as it was.
                        var err = Tasks.Register(r.Name, toWrite, caller.Account, caller.Sid);
                        if (err != null) return AdminResponse.Failed(err);

                        // What got registered, not what the caller offered.
                        try
                        {
                            Store.Save(new StoredTask
                            {
                                Name = r.Name,
                                Xml = toWrite,
                                Account = caller.Account,
                                Sid = caller.Sid,
                                Exe = shape.Command,
                                Args = shape.Arguments,
                                SavedUtc = Now(),
                            });
                        }
                        catch (Exception ex)
                        {
                            // The task is still registered; only the copy to repair it from is missing.
                            Log($"[Admin] couldn't save the definition of '{r.Name}': {ex.Message}");
                        }
                        // Success is returned even when saving the copy failed.
                        return AdminResponse.Success(null);
                    }

                case "DeleteTask":
                    // The name is checked before the stored copy is forgotten, so a refused delete
                    // leaves the store unchanged.
                    if (!AdminPolicy.CanDelete(r.Name))
                        return AdminResponse.Denied("task not allowed");

                    // Forget the copy first, so the repair doesn't put the task back.
                    Store.Remove(r.Name);
                    // The copy is already gone at this point, even when the answer is Failed
                    // because the scheduler is off.
                    if (!Tasks.SchedulerRunning)
                        return AdminResponse.Failed("Task Scheduler is not running");
                    // Deleting the one that's already not there is the wanted outcome.
                    if (Tasks.Probe(r.Name).Health == TaskHealth.Missing)
                        return AdminResponse.Success("not there");
                    // A failed Delete still counts as success when a second probe finds the task
                    // missing.
                    if (!Tasks.Delete(r.Name) && Tasks.Probe(r.Name).Health != TaskHealth.Missing)
                        return AdminResponse.Failed("couldn't delete");
                    return AdminResponse.Success(null);

                case "EnsureTasks":
                    // Within one minute of the last run, the cached report text is returned
                    // instead of running the repair again.
                    if (_lastReport != null && Now() - _lastEnsure < TimeSpan.FromMinutes(1))
                        return _lastReport.SchedulerOff
                            ? AdminResponse.Failed(_lastReport.ToString())
                            : AdminResponse.Success(_lastReport.ToString());
                    _lastReport = new TaskRepair(Tasks, Store, InstallFolder).Run();
                    // The time is taken after the run, so the minute counts from when the repair
                    // finished.
                    _lastEnsure = Now();
                    return _lastReport.SchedulerOff
                        ? AdminResponse.Failed(_lastReport.ToString())
                        : AdminResponse.Success(_lastReport.ToString());

                case "SetHklmValue":
                    {
                        string why;
                        if (!AdminPolicy.IsAllowedHklmValue(r.Name, r.Value, out why))
                            return AdminResponse.Denied(why);
                        // The policy check above runs first. The delegate's error text becomes
                        // Failed, not Denied.
                        var err = SetHklmValue(r.Name, r.Value);
                        return err == null ? AdminResponse.Success(null) : AdminResponse.Failed(err);
                    }

                case "SetServiceState":
                    // Only one direction: getting the service back to automatic.
                    if (r.Value == null || !AdminPolicy.ServiceStates.Contains(r.Value))
                        return AdminResponse.Denied("state not allowed");
                    var why2 = EnsureServiceAutomatic();
                    return why2 == null ? AdminResponse.Success(null) : AdminResponse.Failed(why2);

                case "FixAcl":
                    {
                        // Only program's own folders - which target arrives doesn't change what gets done.
                        if (r.Name == null || !AdminPolicy.AclTargets.Contains(r.Name))
                            return AdminResponse.Denied("folder not allowed");
                        var why = FixAcl(r.Name);
                        return why == null ? AdminResponse.Success(null) : AdminResponse.Failed(why);
                    }

                case "MigrateLegacyMachineKey":
                    {
                        var why = MigrateLegacyMachineKey();
                        return why == null ? AdminResponse.Success(null) : AdminResponse.Failed(why);
                    }

                case "SetLicenseState":
                    {
                        // What gets written is computed here from what's already there - the caller sends only the change.
                        long? toWrite;
                        string why;
                        // The current value is read only for names listed in LicenseStateValues.
                        // For any other name the policy gets null.
                        var existing = r.Name != null && AdminPolicy.LicenseStateValues.Contains(r.Name)
                            ? GetLicenseState(r.Name) : null;
                        // The policy computes toWrite from the existing value, r.Value and Now.
                        // Only that computed value is written.
                        if (!AdminPolicy.IsAllowedLicenseState(r.Name, r.Value, existing, Now(), out toWrite, out why))
                            return AdminResponse.Denied(why);
                        var err = SetLicenseState(r.Name, toWrite);
                        return err == null ? AdminResponse.Success(null) : AdminResponse.Failed(err);
                    }

                case "SetLicenseValue":
                    {
                        // Any reason from the writer is Denied. This case never returns Failed.
                        var denied = LicenseKeyWriter.Handle(r.Name, r.Value, r.Option);
                        return denied == null ? AdminResponse.Success(null) : AdminResponse.Denied(denied);
                    }

                case "RecheckLicense":
                    // Only reasons listed in ServiceLicenseRecheck.Reasons pass, and a null Name
                    // is refused before the lookup.
                    if (r.Name == null || Array.IndexOf(Blocker.ServiceLicenseRecheck.Reasons, r.Name) < 0)
                        return AdminResponse.Denied("reason not allowed");
                    if (RecheckLicense == null) return AdminResponse.Failed("not available");
                    RecheckLicense(r.Name);
                    // "queued" is returned once the delegate returns.
                    return AdminResponse.Success("queued");

                case "WatchCheckout":
                    // Source and token are both validated before checking whether the watcher
                    // exists. A false return from the watcher becomes Failed.
                    if (!Utils.CheckoutHandoff.IsSource(r.Name)) return AdminResponse.Denied("source not allowed");
                    if (!Utils.CheckoutHandoff.IsToken(r.Value)) return AdminResponse.Denied("not a checkout token");
                    if (WatchCheckout == null) return AdminResponse.Failed("not available");
                    return WatchCheckout(r.Name, r.Value) ? AdminResponse.Success("watching") : AdminResponse.Failed("checkout watch is off");

                default:
                    return AdminResponse.Denied("unknown command");
            }
        }
    }
}
