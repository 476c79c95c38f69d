/*
 * Updates the malware and startup-optimizer definitions by trying three sources in order: the
 * definitions service, then the signed delta channel, then the unsigned per-version server
 * channel. The unsigned channel is used only when no signed verification key is present.
 * Availability checks set State, which pushes the new state to observers. The unsigned path walks
 * every version from installed+1 to latest, applies its additions and removals, and raises
 * progress events as it goes. Manual and automatic runs are flagged as "1"/"0" strings under a
 * per-user registry subkey, and an automatic flag older than 15 minutes reads as stale and is
 * cleared. The Func properties let tests replace the signed channel, the key check and the legacy
 * version lookups.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using RestSharp;
using Services.Interfaces;
using Services.Reporsitories.Interfaces;
using Services.Reporsitories;
using Services.Definitions;
using Services.Utils;
using Services.Models.DatabaseUpdate;
using Microsoft.Win32;
using Services.Admin;

namespace Services.AppUpdate
{
    public class DatabaseUpdateService : Infrastructure.ObservableBase<DatabaseUpdateState>, IDatabaseUpdateService
    {
        /// <summary>
        /// Installed definitions version, read just before the unsigned update. The background loop
        /// reads it for its bounds, progress labels and progress budget, so nothing may change it
        /// while the loop runs.
        /// </summary>
        int CurrentDbVersion;
        IFileSpywareDefinitionRepository _fileSpywareDefinitionRepository;
        IStartupOptimizerFilesRepository _startupOptimizerFilesRepository;
        IAppCleanerRepository _appCleanerRepository;
        ITrackingCookieRepository _trackingCookieRepository;
        ILog _logger;
        DatabaseUpdateState _state;
        /// <summary>
        /// Observers are notified only when the new value differs by the != operator. Every
        /// assignment in this class builds a new DatabaseUpdateState.
        /// </summary>
        public DatabaseUpdateState State { get { return _state; } set { if (_state != value) { _state = value; Notify(value); } } }

        /// <summary>
        /// Pushes the current State again once the observer is registered, so a new subscriber does
        /// not wait for the next change to learn the present state.
        /// </summary>
        public override IDisposable Subscribe(System.IObserver<DatabaseUpdateState> observer)
        {
            var res = base.Subscribe(observer);
            observer.OnNext(State);
            return res;
        }

        /// <summary>
        /// Value names under the per-user subkey. The auto name with "From" appended holds the
        /// automatic run's start time as DateTime ticks.
        /// </summary>
        string AutoUpdateRunningRegistryKey { get; set; } = "AutoUpdateRunning";
        string ManualUpdateRunningRegistryKey { get; set; } = "ManualUpdateRunning";

        /// <summary>
        /// Whether a signed verification key is present (test seam).
        /// In production it is the real signed-key presence test.
        /// </summary>
        public Func<bool> SignedKeyPresent { get; set; } = () => DeltaDefinitionUpdater.HasKey;

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseUpdateService(IFileSpywareDefinitionRepository fileSpywareDefinitionRepository,
            IStartupOptimizerFilesRepository startupOptimizerFilesRepository,
            IAppCleanerRepository appCleanerRepository,
            ITrackingCookieRepository trackingCookieRepository,
            ILog logger)
        {
            _fileSpywareDefinitionRepository = fileSpywareDefinitionRepository;
            _startupOptimizerFilesRepository = startupOptimizerFilesRepository;
            _appCleanerRepository = appCleanerRepository;
            _trackingCookieRepository = trackingCookieRepository;
            _logger = logger;
            // Goes through the property, so Notify runs here before any observer can have
            // subscribed.
            State = new DatabaseUpdateState(AppUpdateStateCode.Start);
        }
        #endregion

        #region Server Communication methods
        /// <summary>
        /// Any non-OK status, or an OK answer with no body, is reported to DefinitionsHealth and
        /// returns -1. LegacyUpdateNeeded treats -1 as unreachable.
        /// </summary>
        private async Task<int> GetLatestVersion()
        {
            var restResponse = await RestUtil.CallApiAsync<Models.DatabaseUpdate.DatabaseVersion>(Constants.FENNOLIN_API, Constants.FENNOLIN_API_CURRENT_VERSION, RestSharp.Method.GET);
            if (restResponse.StatusCode != System.Net.HttpStatusCode.OK)
                DefinitionsHealth.Failed("HTTP " + ((int)restResponse.StatusCode) + " " + restResponse.ErrorMessage);
            if (restResponse.StatusCode != HttpStatusCode.OK)
                return -1;
            if (restResponse.StatusCode == HttpStatusCode.OK && restResponse.Data == null)
                DefinitionsHealth.Failed("empty answer");
            if (restResponse.Data == null)
                return -1;
            else
                return restResponse.Data.Version;
        }

        /// <summary>
        /// Blocking counterpart of GetLatestVersion: CallApi hands back the body directly, and null
        /// counts as no answer. Exceptions for which FailedFilter returns true are caught and give
        /// -1; any other exception propagates to the caller.
        /// </summary>
        private int GetLatestVersionSync()
        {
            try
            {
                var restResponse = RestUtil.CallApi<Models.DatabaseUpdate.DatabaseVersion>(Constants.FENNOLIN_API, Constants.FENNOLIN_API_CURRENT_VERSION, RestSharp.Method.GET);
                if (restResponse == null)
                    DefinitionsHealth.Failed("no answer");
                if (restResponse != null)
                    return restResponse.Version;
                else
                    return -1;
            }
            catch (Exception ex) when (DefinitionsHealth.FailedFilter(ex))
            {
                return -1;
            }
        }

        /// <summary>
        /// Picks one of four endpoints from the two flags and appends "/" plus the version. For
        /// example, version 42 with both flags true gives the optimizer-removals endpoint followed
        /// by /42. A non-OK status yields null, so the version is not applied or stamped.
        /// </summary>
        private async Task<List<DatabaseUpdateItem>> GetDatabaseUpdateItemsPerVersion(int version, bool getRemovals, bool getOptimizer)
        {
            var qstr = "";
            if (getOptimizer)
                qstr = (getRemovals ? Constants.FENNOLIN_API_OPTIMIZER_REMOVALS : Constants.FENNOLIN_API_OPTIMIZER_ADDITIONS) + "/" + version.ToString();
            else
                qstr = (getRemovals ? Constants.FENNOLIN_API_REMOVALS : Constants.FENNOLIN_API_ADDITIONS) + "/" + version.ToString();
            var restResponse = await RestUtil.CallApiAsync<List<DatabaseUpdateItem>>(Constants.FENNOLIN_API, qstr, RestSharp.Method.GET);
            if (restResponse.StatusCode != HttpStatusCode.OK)
                return null;
            return restResponse.Data ?? new List<DatabaseUpdateItem>();
        }
        #endregion

        #region Events
        public event EventHandler<DatabaseUpdateProgressEventArgs> DatabaseUpdateProgressUpdated;
        /// <summary>
        /// Copies the delegate into a local so that an unsubscribe between the null check and the
        /// call cannot cause a null invocation. Handlers run on the caller's thread, which is a
        /// thread-pool thread during the unsigned loop.
        /// </summary>
        private void OnDatabaseUpdateProgressUpdated(double progress, string message)
        {
            var eh = DatabaseUpdateProgressUpdated;
            if (eh != null)
                eh(this, new DatabaseUpdateProgressEventArgs(progress, message));
        }
        #endregion

        #region Registry key methods
        /// <summary>
        /// Only the exact string "1" counts as running. A missing value defaults to 0 and reads as
        /// false, and so do a missing subkey or a filtered exception.
        /// </summary>
        private bool GetIsProgressInUpdate(string keyName)
        {
            var repUtils = new RegistryRepairUtils(_logger);
            using (var subKey = repUtils.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\SpyZooka", true))
                if(subKey != null)
                    try { return (subKey.GetValue(keyName, 0).ToString() == "1") ? true : false; } catch (Exception ex) when (DefinitionsHealth.FailedFilter(ex)) { }
            return false;
        }

        /// <summary>
        /// Writes "1" or "0" as a string value, matching what GetIsProgressInUpdate compares
        /// against. Nothing is written if the subkey cannot be opened, and the method always
        /// returns false.
        /// </summary>
        private bool SetIsProgressInUpdate(bool value, string keyName)
        {
            var repUtils = new RegistryRepairUtils(_logger);
            using (var subKey = repUtils.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\SpyZooka", true))
                if (subKey != null)
                    try { subKey.SetValue(keyName, value == true ? "1" : "0", RegistryValueKind.String); } catch (Exception ex) when (DefinitionsHealth.FailedFilter(ex)) { }

            return false;
        }

        /// <summary>
        /// A missing or unparsable value leaves 0 ticks, and new DateTime(0) equals
        /// DateTime.MinValue, which AutoUpdateRunning reads as "no start recorded". Tick counts out
        /// of range make the constructor throw; that is swallowed and also yields MinValue.
        /// </summary>
        private DateTime GetAutoUpdateDate()
        {
            var res = DateTime.MinValue;
            var strdt = RegistryUtils.GetRegistryKeyValue<string>(AutoUpdateRunningRegistryKey + "From", true);
            try
            {
                var ldt = 0L;
                long.TryParse(strdt, out ldt);
                res = new DateTime(ldt);
            }
            catch (Exception) { }

            return res;
        }
        #endregion

        #region Signed definitions (delta channel)

        /// <summary>
        /// Test seam: supplies the signed delta channel. When not set, the channel is built
        /// on the definitions repository.
        /// </summary>
        public Func<DeltaDefinitionUpdater> SignedChannel { get; set; }

        /// <summary>
        /// Gates the legacy FennoLin channel: it is retired (kept only as the fallback for
        /// installs without a signed key). Pure function of the key presence.
        /// </summary>
        public static bool LegacyAllowed(bool signedKeyPresent)
        {
            // For example, a present key gives false, so the unsigned path is never taken once a
            // key is installed.
            return !signedKeyPresent;
        }

        /// <summary>
        /// Test seams for the FennoLin channel (default: the real server calls).
        /// </summary>
        public Func<Task<int>> LegacyLatest { get; set; }
        public Func<int> LegacyLatestSync { get; set; }

        /// <summary>
        /// Default channel, built on first use and reused afterwards. When SignedChannel is set,
        /// that delegate is called on every request instead and the cache is not touched.
        /// </summary>
        DeltaDefinitionUpdater _signed;
        DeltaDefinitionUpdater Signed()
        {
            if (SignedChannel != null)
                return SignedChannel();
            // The default channel needs the concrete repository type. Any other
            // IFileSpywareDefinitionRepository implementation means there is no signed channel,
            // and callers get null.
            var repo = _fileSpywareDefinitionRepository as FileSpywareDefinitionRepository;
            if (repo == null)
                return null;
            return _signed ?? (_signed = new DeltaDefinitionUpdater { Repository = repo });
        }

        /// <summary>
        /// Probes the signed channel. true = new signed content available; false = signed
        /// and current; null = no usable signed channel or unreachable — caller falls
        /// through to legacy when allowed.
        /// </summary>
        private bool? SignedUpdatesAvailable()
        {
            // Only UpToDate and Available are mapped. Any other Probe result, a disabled channel
            // or an exception ends in null, and callers then check the key and may fall back to
            // legacy.
            try
            {
                var signed = Signed();
                if (signed == null || !signed.Enabled)
                    return null;
                var avail = signed.Probe();
                if (avail == DeltaDefinitionUpdater.Availability.UpToDate)
                {
                    // Before reporting "no update", records the installed version as current in
                    // DefinitionsHealth.
                    DefinitionsHealth.Current(_fileSpywareDefinitionRepository.GetVersion());
                    return false;
                }
                if (avail == DeltaDefinitionUpdater.Availability.Available)
                    return true;
            }
            catch (Exception ex)
            {
                _logger?.Error("[DatabaseUpdateService.cs] signed channel probe failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Applies available signed content. true = signed channel is current (no unsigned
        /// update needed); false = nothing to do / not handled (caller falls through).
        /// </summary>
        private bool TrySignedUpdate()
        {
            // Reports progress 0 before the download and 100 only on success. A Check result that
            // Succeeded rejects, or any exception, returns false, and UpdateDatabase then applies
            // the key gate.
            try
            {
                var signed = Signed();
                if (signed == null || !signed.Enabled)
                    return false;
                OnDatabaseUpdateProgressUpdated(0, "Downloading signed definitions...");
                var res = signed.Check();
                _logger?.Info($"[DatabaseUpdateService.cs] signed definitions channel: {res}");
                if (DeltaDefinitionUpdater.Succeeded(res))
                {
                    DefinitionsHealth.Current(_fileSpywareDefinitionRepository.GetVersion());
                    OnDatabaseUpdateProgressUpdated(100, "Definitions are up to date.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("[DatabaseUpdateService.cs] signed channel failed, using the legacy download", ex);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Pure decision (test seam): the legacy channel has new content only if it is
        /// reachable (> 0) and newer than what is installed.
        /// </summary>
        public static bool LegacyUpdateNeeded(int currentVersion, int latestLegacyVersion)
        {
            // For example, installed 40 and latest 42 gives true. A latest of -1 (unreachable) or
            // of 40 gives false.
            return latestLegacyVersion > 0 && latestLegacyVersion > currentVersion;
        }

        #region IDatabaseUpdateService Members
        /// <summary>
        /// Same decision order as UpdatesAvailable, but blocking. The final test is a plain latest
        /// &gt; installed, so an unreachable server (-1) reads as "no update" whenever the
        /// installed version is -1 or higher.
        /// </summary>
        public bool UpdatesAvailableSync()
        {
            var signedAvail = SignedUpdatesAvailable();
            if (signedAvail != null)
            {
                State = new DatabaseUpdateState(signedAvail.Value ? AppUpdateStateCode.UpdateAvailable : AppUpdateStateCode.Start);
                return signedAvail.Value;
            }
            // legacy FennoLin answer is final only when the signed channel is unusable
            if (!LegacyAllowed(SignedKeyPresent()))
            {
                State = new DatabaseUpdateState(AppUpdateStateCode.Start);
                return false;
            }
            var latestVersion = LegacyLatestSync != null ? LegacyLatestSync() : GetLatestVersionSync();
            var currentVersion = _fileSpywareDefinitionRepository.GetVersion();
            if(latestVersion > currentVersion)
                State = new DatabaseUpdateState(AppUpdateStateCode.UpdateAvailable);
            else
                State = new DatabaseUpdateState(AppUpdateStateCode.Start);
            // local installed version is the proof, not the server answer
            if (latestVersion > 0 && currentVersion >= latestVersion)
                DefinitionsHealth.Current(currentVersion);
            return latestVersion > currentVersion;
        }

        /// <summary>
        /// Probe is a synchronous call, so it runs through Task.Run to keep the caller's thread
        /// free. The legacy branch awaits either the test seam or the real server call.
        /// </summary>
        public async Task<bool> UpdatesAvailable()
        {
            // new content on the signed channel counts first (settings flow)
            var signedAvail = await Task.Run(() => SignedUpdatesAvailable());
            if (signedAvail != null)
            {
                State = new DatabaseUpdateState(signedAvail.Value ? AppUpdateStateCode.UpdateAvailable : AppUpdateStateCode.Start);
                return signedAvail.Value;
            }
            // legacy FennoLin answer is final only when the signed channel is unusable
            if (!LegacyAllowed(SignedKeyPresent()))
            {
                State = new DatabaseUpdateState(AppUpdateStateCode.Start);
                return false;
            }
            var latestVersion = LegacyLatest != null ? await LegacyLatest() : await GetLatestVersion();
            var currentVersion = _fileSpywareDefinitionRepository.GetVersion();
            if (latestVersion > currentVersion)
                State = new DatabaseUpdateState(AppUpdateStateCode.UpdateAvailable);
            else
                State = new DatabaseUpdateState(AppUpdateStateCode.Start);
            // local installed version is the proof, not the server answer
            if (latestVersion > 0 && currentVersion >= latestVersion)
                DefinitionsHealth.Current(currentVersion);
            return latestVersion > currentVersion;
        }

        /// <summary>
        /// One-shot repair of the local definitions store, gated by a marker in local
        /// AppData: drops malformed hashes and relinks spyware names that lost their entry.
        /// Skipped while the repository is unavailable; a repair that fails is retried on the next check.
        /// </summary>
        private void EnsureDefinitionsRepaired()
        {
            try
            {
                var marker = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "SpyZooka", "sd-repair-v1.done");
                if (System.IO.File.Exists(marker))
                    return;
                var repo = _fileSpywareDefinitionRepository as FileSpywareDefinitionRepository;
                // An unavailable repository returns without writing the marker, so the repair is
                // attempted again on a later update.
                if (repo == null || !repo.IsRepositoryAvailable)
                    return;
                var result = repo.RepairDefinitions();
                _logger.Info($"[DatabaseUpdateService.cs] definitions repaired: {result.Item1} malformed hashes removed, {result.Item2} lost names relinked");
                // The folder is created first because File.WriteAllText does not create missing
                // directories.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marker));
                // The marker holds the local time in round-trip "o" format, but only its existence
                // is ever checked.
                System.IO.File.WriteAllText(marker, DateTime.Now.ToString("o"));
            }
            catch (Exception ex)
            {
                // must never break the update; the marker is written only on a completed run
                _logger.Error("[DatabaseUpdateService.cs] definitions repair failed", ex);
            }
        }

        /// <summary>
        /// The order is service, repair and schema, signed channel, key gate, then the legacy loop.
        /// On the legacy path, result turns true once work begins and is cleared by any short
        /// insert, any delete returning -1 or any failed version stamp. The loop still runs to the
        /// last version, unless a version's items can't be fetched: it stops before that version.
        /// </summary>
        public async Task<bool> UpdateDatabase(bool isAutoUpdate)
        {
            // an answer from the definitions service is final
            var viaService = await Task.Run(() => Admin.DefinitionsViaService.Update(isAutoUpdate));
            // A null from the service means it did not handle the request, so the local paths
            // continue.
            if (viaService.HasValue)
                return viaService.Value;
            var result = false;

            // one-shot definitions repair, then ensure the repository schema.
            EnsureDefinitionsRepaired();
            // Schema errors are ignored here; the signed and legacy paths still run.
            try { (_fileSpywareDefinitionRepository as FileSpywareDefinitionRepository)?.EnsureSchema(); } catch { }

            // Preferred channel: the signed delta.
            var signedOk = await Task.Run(() => TrySignedUpdate());
            if (signedOk)
                return true;

            // unsigned channel: when a signed verification key is present, no unverified
            // content is applied and the current definitions are kept.
            if (!DatabaseUpdateService.LegacyAllowed(SignedKeyPresent()))
            {
                _logger?.Error("[DatabaseUpdateService.cs] signed definitions update failed: current definitions kept, retried at the next check (no unsigned fallback)");
                return false;
            }

            var latestVersion = LegacyLatest != null ? await LegacyLatest() : await GetLatestVersion();
            // Kept in the field because the background lambda reads it for the loop bounds and
            // labels.
            CurrentDbVersion = _fileSpywareDefinitionRepository.GetVersion();
            if (latestVersion > 0 && CurrentDbVersion >= latestVersion)
                DefinitionsHealth.Current(CurrentDbVersion);

            if (!DatabaseUpdateService.LegacyUpdateNeeded(CurrentDbVersion, latestVersion))
                return false;

            // The running flag is raised only once real work is about to start, and it is cleared
            // after the loop and the availability re-check.
            if (isAutoUpdate) AutoUpdateRunning = true; else SetIsProgressInUpdate(true, ManualUpdateRunningRegistryKey);
            result = true;
            var latestVersionX = latestVersion;
            try
            {
            await Task.Run(() =>
            {
                // Splits the 100-point budget evenly across versions, then across each version's
                // records. For example, installed 40 and latest 42 gives diff 50. A version with 8
                // additions, 2 removals and no optimizer items then gets recordDiff 50/10 = 5.
                var diff = 100.0 / (latestVersionX - CurrentDbVersion);
                var progress = 0.0;
                for (int version = CurrentDbVersion + 1; version <= latestVersionX; version++)
                {
                    OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: fetching data from server...");

                    var insertedCount = 0;
                    // Four fetches per version, one after another, each blocked on with .Result
                    // inside this pool thread.
                    var additions = GetDatabaseUpdateItemsPerVersion(version, false, false).Result;
                    var removals = GetDatabaseUpdateItemsPerVersion(version, true, false).Result;

                    var optimizerAdditions = GetDatabaseUpdateItemsPerVersion(version, false, true).Result;
                    var optimizerRemovals = GetDatabaseUpdateItemsPerVersion(version, true, true).Result;
                    // A failed fetch leaves this version and the later ones unstamped, so they are
                    // fetched again at the next update.
                    if (additions == null || removals == null || optimizerAdditions == null || optimizerRemovals == null)
                    {
                        result = false;
                        break;
                    }

                    var recordDiff = (diff / Math.Max(1, additions.Count + removals.Count + optimizerAdditions.Count + optimizerRemovals.Count));
                    OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: saving spyware names...");
                    _logger.Info($"[DatabaseUpdateService.cs] additions.count = {additions.Count}");
                    _logger.Info($"[DatabaseUpdateService.cs] inserting names, start:    {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    insertedCount = _fileSpywareDefinitionRepository.InsertNames(additions);
                    _logger.Info($"[DatabaseUpdateService.cs] inserting names, complete: {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    _logger.Info($"[DatabaseUpdateService.cs] names inserted: {insertedCount}");
                    // Names and hashes come from the same additions list, so each insert earns
                    // half a record's share. With 8 of 8 inserted, names add 20 and hashes another
                    // 20 in the example above.
                    progress += (insertedCount * recordDiff / 2);
                    OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: saving spyware definitions...");
                    _logger.Info($"[DatabaseUpdateService.cs] additions.count = {additions.Count}");
                    _logger.Info($"[DatabaseUpdateService.cs] inserting hashes, start:    {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    insertedCount = _fileSpywareDefinitionRepository.InsertHashes(additions);
                    _logger.Info($"[DatabaseUpdateService.cs] inserting hashes, complete: {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    _logger.Info($"[DatabaseUpdateService.cs] hashes inserted: {insertedCount}");
                    // The expected hash count leaves out items whose hash NormalizeHash returns
                    // null for. Malformed hashes from the server therefore don't count as a failed
                    // insert.
                    result = insertedCount == additions.Where(a => FileSpywareDefinitionRepository.NormalizeHash(a.Hash) != null).Count() ? result : false;
                    progress += (insertedCount * recordDiff / 2);
                    _logger.Info($"[DatabaseUpdateService.cs] removals.count = {removals.Count}");
                    foreach (var databaseUpdateItem in removals)
                    {
                        _logger.Info($"[DatabaseUpdateService.cs] hash = {databaseUpdateItem.Hash}, name = {databaseUpdateItem.Name}, id = {databaseUpdateItem.Id}");
                        // Only -1 from the delete marks the run as failed; any other count,
                        // including 0, is accepted.
                        result = _fileSpywareDefinitionRepository.DeleteASFileDefs(databaseUpdateItem.Hash) == -1 ? false : result;
                        progress += recordDiff;
                        OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: updating database...");
                    }
                    // optimizer items
                    OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: saving Optimizer items...");
                    _logger.Info($"[DatabaseUpdateService.cs] optimizeradditions.count = {optimizerAdditions.Count}");
                    _logger.Info($"[DatabaseUpdateService.cs] inserting Optimizer items, start:    {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    insertedCount = _startupOptimizerFilesRepository.InsertOptimizerItems(optimizerAdditions);
                    _logger.Info($"[DatabaseUpdateService.cs] inserting Optimizer items, complete: {DateTime.Now.ToString("h:mm:ss.fff tt")}");
                    _logger.Info($"[DatabaseUpdateService.cs] Optimizer items inserted: {insertedCount}");
                    // Optimizer inserts must match the count of items with a hash that
                    // NormalizeHash accepts, as for the spyware hashes.
                    if (insertedCount != optimizerAdditions.Count(a => FileSpywareDefinitionRepository.NormalizeHash(a.Hash) != null)) result = false;
                    // Each optimizer addition earns a whole record share, because it is inserted
                    // once rather than as a name plus a hash.
                    progress += (insertedCount * recordDiff);
                    _logger.Info($"[DatabaseUpdateService.cs] optimizerremovals.count = {optimizerRemovals.Count}");
                    foreach (var databaseUpdateItem in optimizerRemovals)
                    {
                        _logger.Info($"[DatabaseUpdateService.cs] hash = {databaseUpdateItem.Hash}, name = {databaseUpdateItem.Name}, id = {databaseUpdateItem.Id}");
                        result = _startupOptimizerFilesRepository.DeleteOptimizerItem(databaseUpdateItem.Hash) == -1 ? false : result;
                        progress += recordDiff;
                        OnDatabaseUpdateProgressUpdated(progress, $"Updating version {version - CurrentDbVersion} of {latestVersionX - CurrentDbVersion}: updating database...");
                    }

                    // All four repositories are stamped with this version after its changes, even
                    // when an earlier step for it failed. Only the result flag records that
                    // failure.
                    var r1 = _fileSpywareDefinitionRepository.UpdateVersion(version);
                    var r2 = _trackingCookieRepository.UpdateVersion(version);
                    var r3 = _startupOptimizerFilesRepository.UpdateVersion(version);
                    var r4 = _appCleanerRepository.UpdateVersion(version);
                    if (!(r1 && r2 && r3 && r4)) result = false;
                }
            });
            // Re-runs the availability check to refresh State, and health if current, after the
            // loop. Its return value is ignored.
            await UpdatesAvailable();
            }
            finally
            {
                SetIsProgressInUpdate(false, isAutoUpdate ? AutoUpdateRunningRegistryKey : ManualUpdateRunningRegistryKey);
            }

            return result;
        }

        /// <summary>
        /// If the flag is set but no start time is stored, the first read records now and reports
        /// running. A start more than 15 minutes old clears the flag and reads false; for example,
        /// a flag set 20 minutes ago reads false and becomes "0". The stored start time itself is
        /// not cleared.
        /// </summary>
        public bool AutoUpdateRunning
        {
            get
            {
                if (GetIsProgressInUpdate(AutoUpdateRunningRegistryKey))
                {
                    var uds = GetAutoUpdateDate();
                    if (uds == DateTime.MinValue)
                    {
                        RegistryUtils.SetRegistrySettingValue(AutoUpdateRunningRegistryKey + "From", DateTime.Now.Ticks.ToString());
                        return true;
                    }
                    else
                        if ((DateTime.Now - uds) > TimeSpan.FromMinutes(15))
                    {
                        SetIsProgressInUpdate(false, AutoUpdateRunningRegistryKey);
                        return false;
                    }
                    return true;
                }
                return false;
            }
            // Setting true also stamps the start time. Setting false writes "0" and leaves the
            // stored start time untouched.
            set
            {
                SetIsProgressInUpdate(value, AutoUpdateRunningRegistryKey);
                if (value == true)
                    RegistryUtils.SetRegistrySettingValue(AutoUpdateRunningRegistryKey + "From", DateTime.Now.Ticks.ToString());
            }
        }

        /// <summary>
        /// The manual flag has no timeout and reads as running until it is set to false.
        /// </summary>
        public bool ManualUpdateRunning
        {
            get { return GetIsProgressInUpdate(ManualUpdateRunningRegistryKey); }
            set { SetIsProgressInUpdate(value, ManualUpdateRunningRegistryKey); }
        }
        #endregion
    }
}
