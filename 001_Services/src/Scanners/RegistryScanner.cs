/*
 * Runs the registry part of a clean-up scan. Scan goes through the rules in order on a worker
 * task: a rule runs when it is enabled and its section is switched on in the settings. The two
 * hive-wide categories (invalid file references, empty keys) hand the whole walk to
 * RegistryErrorCheckUtils; the others open the rule's key and run every key check on each subkey
 * name or every value check on each value name, whichever RegistryErrorCheckUtils says the
 * category needs. Each check already ignores categories other than its own. The scan waits at
 * ScanPauseGate between keys, leaves out the keys the user chose to ignore, and a cancel ends it
 * with the fixes found so far. Observers get the keys scanned, the share of rules done, the live
 * error count and each fix as it is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services.Scanners
{
    /// <summary>
    /// One registry scan at a time per instance; the instance can be reused until disposed.
    /// </summary>
    public class RegistryScanner : IRegistryScanner
    {
        private readonly ILog _logger;
        private bool _disposed;
        private readonly Subject<RegistryScanProgressStatus> _status = new Subject<RegistryScanProgressStatus>();
        private readonly Subject<ProgressBarScanProgress> _bar = new Subject<ProgressBarScanProgress>();
        private readonly Subject<LiveStatisticsScanProgressStatus> _live = new Subject<LiveStatisticsScanProgressStatus>();
        private readonly Subject<IEnumerable<IFix>> _errors = new Subject<IEnumerable<IFix>>();

        /// <summary>Hands what the scan reports to the observers of one kind.</summary>
        private sealed class Subject<T> : ObservableBase<T>
        {
            public void Publish(T value) { Notify(value); }
        }

        public IDisposable Subscribe(IObserver<RegistryScanProgressStatus> observer) { return _status.Subscribe(observer); }
        public IDisposable Subscribe(IObserver<ProgressBarScanProgress> observer) { return _bar.Subscribe(observer); }
        public IDisposable Subscribe(IObserver<LiveStatisticsScanProgressStatus> observer) { return _live.Subscribe(observer); }
        public IDisposable Subscribe(IObserver<IEnumerable<IFix>> observer) { return _errors.Subscribe(observer); }

        public RegistryScanner(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Checks the rules under the settings and returns the fixes found, in rule order, each
        /// key and value once. A cancel returns what was found until then.
        /// </summary>
        public Task<List<RegistryFix>> Scan(IScannerSettings scannerSettings, ICollection<RegistryScanRule> rules, CancellationToken cancellationToken)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RegistryScanner));
            return Task.Run(() => ScanNow(scannerSettings, rules, cancellationToken));
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private List<RegistryFix> ScanNow(IScannerSettings settings, ICollection<RegistryScanRule> rules, CancellationToken ct)
        {
            var fixes = new List<RegistryFix>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var checks = new RegistryErrorCheckUtils(_logger);
            var files = new RegistryFileUtils(_logger);
            var status = settings?.progressStatus;
            uint scanned = 0;
            // Keys the user chose to ignore, with everything below them, are never reported.
            var ignored = new RegistryScanUtils(_logger).LoadUserIgnoredKeys().Select(k => k.TrimEnd('\\')).ToList();
            // The hive walks report how many keys they have passed; the count carries on from
            // one walk to the next.
            Action<uint, uint, string, string> progress = (keys, errors, key, category) =>
            {
                scanned = keys;
                if (status != null) status.ScanProgress = keys;
                _status.Publish(new RegistryScanProgressStatus(keys, (uint)fixes.Count, key, category));
            };
            Action<RegistryFix> add = f =>
            {
                if (f == null || ignored.Any(i => (f.KeyName ?? "").Equals(i, StringComparison.OrdinalIgnoreCase) ||
                    (f.KeyName ?? "").StartsWith(i + "\\", StringComparison.OrdinalIgnoreCase))) return;
                if (!seen.Add(f.ErrorType + "|" + f.KeyName + "|" + f.ValueName)) return;
                fixes.Add(f);
                _errors.Publish(new IFix[] { f });
                _live.Publish(new LiveStatisticsScanProgressStatus((uint)fixes.Count, 0));
            };
            var all = (rules ?? new List<RegistryScanRule>()).ToList();
            var done = 0;

            foreach (var rule in all)
            {
                _bar.Publish(new ProgressBarScanProgress(100f * done++ / Math.Max(1, all.Count)));
                if (ct.IsCancellationRequested) break;
                ScanPauseGate.WaitWhilePaused();
                if (rule == null || !rule.IsEnabled || !SectionOn(settings, rule.Category)) continue;
                try
                {
                    using (var key = files.OpenSubKeyByString(rule.Path))
                    {
                        if (rule.Category == ErrorTypes.InvalidFileReference)
                        {
                            checks.checkForInvalidFileReference(ct, key ?? Registry.ClassesRoot, rule, scanned, progress).ForEach(add);
                            continue;
                        }
                        if (rule.Category == ErrorTypes.EmptyKey)
                        {
                            checks.checkForEmptyKeys(ct, key ?? Registry.CurrentUser, rule, scanned, progress).ForEach(add);
                            continue;
                        }
                        // A rule whose key isn't on this PC has nothing to check.
                        if (key == null) continue;
                        if (checks.checkForKeyEnumerationErrors(rule))
                        {
                            foreach (var name in key.GetSubKeyNames())
                            {
                                if (ct.IsCancellationRequested) break;
                                ScanPauseGate.WaitWhilePaused();
                                foreach (var check in KeyChecks(checks))
                                    add(check(ct, key, name, rule));
                                progress(scanned + 1, 0, key.Name + "\\" + name, rule.Category.ToString());
                            }
                        }
                        else if (checks.checkForValueEnumerationErrors(rule))
                        {
                            foreach (var name in key.GetValueNames())
                            {
                                if (ct.IsCancellationRequested) break;
                                ScanPauseGate.WaitWhilePaused();
                                foreach (var check in ValueChecks(checks))
                                    add(check(ct, key, name, rule));
                                progress(scanned + 1, 0, key.Name, rule.Category.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One rule that fails (a key that can't be listed, say) leaves the others to run.
                    _logger?.Error("[RegistryScanner] " + rule.Category + " " + rule.Path + ": " + ex.Message);
                }
            }
            if (status != null) status.ErrorCount = (uint)fixes.Count;
            _bar.Publish(new ProgressBarScanProgress(100f));
            return fixes;
        }

        /// <summary>The checks that take a subkey name. Each one returns null for a rule of another category.</summary>
        private static IEnumerable<Func<CancellationToken, RegistryKey, string, RegistryScanRule, RegistryFix>> KeyChecks(RegistryErrorCheckUtils c)
        {
            return new Func<CancellationToken, RegistryKey, string, RegistryScanRule, RegistryFix>[]
            {
                c.checkForInvalidTypeLib, c.checkForNonExistentTypeLib, c.checkForInvalidProgId, c.checkForInvalidInterface,
                c.checkForInvalidInprocServer, c.checkForInvalidLocalServer, c.checkForInvalidProxyStubClsid, c.checkForInvalidAppID,
                c.checkForInvalidDllSurrogate, c.checkForInvalidUninstallString, c.checkForInvalidAppPath, c.checkForInvalidSoundReference,
                c.checkForInvalidFileExtension,
            };
        }

        /// <summary>The checks that take a value name.</summary>
        private static IEnumerable<Func<CancellationToken, RegistryKey, string, RegistryScanRule, RegistryFix>> ValueChecks(RegistryErrorCheckUtils c)
        {
            return new Func<CancellationToken, RegistryKey, string, RegistryScanRule, RegistryFix>[]
            {
                c.checkForInvalidFontReference, c.checkForInvalidDllReference, c.checkForInvalidHelpReference,
                c.checkForInvalidStartupReference, c.checkForInvalidExplorerMRUs,
            };
        }

        /// <summary>
        /// Whether the settings switch on the section a category belongs to. Without settings every
        /// section is on.
        /// </summary>
        private static bool SectionOn(IScannerSettings settings, ErrorTypes category)
        {
            var r = settings?.RegistryErrors;
            if (r == null) return true;
            switch (category)
            {
                case ErrorTypes.NonExistentTypeLib:
                case ErrorTypes.InvalidTypeLib:
                    return r.IsTypeLibrariesEnabled;
                case ErrorTypes.InvalidProgId:
                case ErrorTypes.InvalidInterface:
                case ErrorTypes.InvalidInprocServer:
                case ErrorTypes.InvalidLocalServer:
                case ErrorTypes.InvalidProxyStubClsid:
                case ErrorTypes.InvalidAppID:
                case ErrorTypes.InvalidDllSurrogate:
                    return r.IsCOM_ActiveX_OLE_Enabled;
                case ErrorTypes.InvalidUninstallString:
                    return r.IsApplicationUninstallEnabled;
                case ErrorTypes.InvalidFontReference:
                    return r.IsFontEnabled;
                case ErrorTypes.InvalidDllReference:
                    return r.IsSharedDllEntriesEnabled;
                case ErrorTypes.InvalidAppPath:
                    return r.IsApplicationPathsEnabled;
                case ErrorTypes.InvalidSoundReference:
                    return r.IsSoundAndAudioEnabled;
                case ErrorTypes.InvalidHelpFileReference:
                    return r.IsHelpFilesEnabled;
                case ErrorTypes.InvalidStartupReference:
                    return r.IsWindowsStartupItemsEnabled;
                case ErrorTypes.InvalidFileReference:
                case ErrorTypes.EmptyKey:
                    return r.IsFile_Folder_PathReferencesEnabled;
                case ErrorTypes.InvalidFileExtension:
                    return r.IsFileAssociationsEnabled;
                case ErrorTypes.OtherExplorerMRUs:
                    return settings.WindowsExplorer == null || settings.WindowsExplorer.IsOtherExplorerMRUsEnabled;
                default:
                    return true;
            }
        }
    }
}
