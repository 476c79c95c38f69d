/*
 * Runs the registry part of a clean-up scan. Scan goes through the rules in order on a worker
 * task: a rule runs when it is enabled and its section is switched on in the settings. The two
 * hive-wide categories (invalid file references, empty keys) hand the whole walk to
 * RegistryErrorCheckUtils; the others open the rule's key and run every key check on each subkey
 * name or every value check on each value name, whichever RegistryErrorCheckUtils says the
 * category needs. Each check already ignores categories other than its own. The scan waits at
 * ScanPauseGate between keys, and a cancel ends it with the fixes found so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services.Scanners
{
    /// <summary>
    /// One registry scan at a time per instance; the instance can be reused until disposed.
    /// </summary>
    public class RegistryScanner : IDisposable
    {
        private readonly ILog _logger;
        private bool _disposed;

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
            // The hive walks report how many keys they have passed; the count carries on from
            // one walk to the next.
            Action<uint, uint, string, string> progress = (keys, errors, category, key) =>
            {
                scanned = keys;
                if (status != null) status.ScanProgress = keys;
            };
            Action<RegistryFix> add = f =>
            {
                if (f != null && seen.Add(f.ErrorType + "|" + f.KeyName + "|" + f.ValueName)) fixes.Add(f);
            };

            foreach (var rule in rules ?? new List<RegistryScanRule>())
            {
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
                                scanned++;
                                if (status != null) status.ScanProgress = scanned;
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
                                scanned++;
                                if (status != null) status.ScanProgress = scanned;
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
