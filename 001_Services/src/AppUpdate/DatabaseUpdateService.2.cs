/*
 * Keeps the local detection databases in step with a remote version number. The remote version
 * comes from a REST endpoint and is compared with the version stored in the spyware definition
 * repository. When it is higher, UpdateDatabase walks every missing version in order, fetching
 * four lists per version, applying additions and removals to two repositories and stamping the
 * version into four. Observers receive a DatabaseUpdateState of Start or UpdateAvailable, and the
 * progress event reports a 0 to 100 figure with a message. Registry values mark a running
 * automatic or manual update, and the automatic one lapses after 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models.DatabaseUpdate;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using RestSharp;
using Microsoft.Win32;

namespace Services.AppUpdate
{
    public class DatabaseUpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Progress uses the 0 to 100 scale built up in UpdateDatabase, not a 0 to 1 fraction.
        /// </summary>
        public DatabaseUpdateProgressEventArgs(double progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        public double Progress { get; private set; }
        public string Message { get; private set; }
    }

    public class DatabaseUpdateService : ObservableBase<DatabaseUpdateState>, IDatabaseUpdateService
    {
        /// <summary>
        /// Set at the start of UpdateDatabase and read inside its background loop, where ver minus
        /// this value numbers the steps from 1.
        /// </summary>
        int CurrentDbVersion;

        private IFileSpywareDefinitionRepository _fileSpywareDefinitionRepository;
        private IStartupOptimizerFilesRepository _startupOptimizerFilesRepository;
        private IAppCleanerRepository _appCleanerRepository;
        private ITrackingCookieRepository _trackingCookieRepository;
        private ILog _logger;

        private DatabaseUpdateState _state;
        public DatabaseUpdateState State
        {
            get { return _state; }
            set
            {
                // There is no activation step here, unlike the app update services; only a
                // different instance is published.
                if (_state != value)
                {
                    _state = value;
                    Notify(value);
                }
            }
        }

        public override IDisposable Subscribe(IObserver<DatabaseUpdateState> observer)
        {
            var result = base.Subscribe(observer);
            // A new observer gets the current state at once.
            Notify(State);
            return result;
        }
        
        /// <summary>
        /// Registry value name for the automatic update flag; with "From" appended it names the
        /// setting that holds the start time in ticks.
        /// </summary>
        private string AutoUpdateRunningRegistryKey = "AutoUpdateRunning";
		private string ManualUpdateRunningRegistryKey = "ManualUpdateRunning";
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
            // Start remains the state until an availability check finds a newer remote version.
            State = new DatabaseUpdateState(AppUpdateStateCode.Start);
        }

        private async Task<int> GetLatestVersion()
        {
            var response = await RestUtil.CallApiAsync<DatabaseVersion>(Constants.FENNOLIN_API, Constants.FENNOLIN_API_CURRENT_VERSION, Method.GET);
            // Any failure yields -1, which is not above any current version of -1 or more, so
            // callers see no update and UpdateDatabase does nothing.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return -1;
            }

            if (response.Data == null)
            {
                return -1;
            }

            return response.Data.Version;
        }
        /// <summary>
        /// Same lookup made synchronously; unlike the async form it also turns exceptions into -1.
        /// </summary>
        private int GetLatestVersionSync()
        {
            try
            {
                var obj = RestUtil.CallApi<DatabaseVersion>(Constants.FENNOLIN_API, Constants.FENNOLIN_API_CURRENT_VERSION, Method.GET);

                if (obj != null)
                    return obj.Version;
                else
                    return -1;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Fetches one of the four per-version lists; the two flags choose between additions and
        /// removals and between the spyware and optimizer routes.
        /// </summary>
        private async Task<List<DatabaseUpdateItem>> GetDatabaseUpdateItemsPerVersion(int version, bool getRemovals, bool getOptimizer)
        {
	        string strUrl = "";

	        if (getOptimizer)
	        {
		        // For version 42 with both flags true, the path is the optimizer removals route
		        // plus "/42".
		        strUrl = (getRemovals ? Constants.FENNOLIN_API_OPTIMIZER_REMOVALS : Constants.FENNOLIN_API_OPTIMIZER_ADDITIONS) + "/" + version.ToString();
	        }
	        else
	        {
		        strUrl = (getRemovals ? Constants.FENNOLIN_API_REMOVALS : Constants.FENNOLIN_API_ADDITIONS) + "/" + version.ToString();
	        }

			var response = await RestUtil.CallApiAsync<List<DatabaseUpdateItem>>(Constants.FENNOLIN_API, strUrl, Method.GET);
            // Null marks a failed fetch so UpdateDatabase can stop, while an OK reply with no body
            // counts as an empty list.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            return response.Data ?? new List<DatabaseUpdateItem>();
        }
        
	    public event EventHandler<DatabaseUpdateProgressEventArgs> DatabaseUpdateProgressUpdated;
	    /// <summary>
	    /// Raised on the calling thread, which during UpdateDatabase is a thread-pool thread, so
	    /// handlers that touch UI must marshal.
	    /// </summary>
	    private void OnDatabaseUpdateProgressUpdated(double progress, string message)
	    {
		    if (DatabaseUpdateProgressUpdated != null)
		    {
			    DatabaseUpdateProgressUpdated(this, new DatabaseUpdateProgressEventArgs(progress, message));
		    }
	    }

	    private Boolean GetIsProgressInUpdate(string keyName)
	    {
			RegistryRepairUtils rru = new RegistryRepairUtils(_logger);

		    // Opened writable under the application's key in HKEY_CURRENT_USER; if the key is
		    // absent the flag reads as false.
		    RegistryKey rootkey = rru.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\DraleRel", true);        	

		    if (rootkey != null)
		    using (rootkey)
		    {
			    try
			    {			    
				    // Only the string "1" counts as set; a missing value defaults to "0", and read
				    // errors fall through to false.
				    return (rootkey.GetValue(keyName,"0").ToString() == "1");
			    }
			    catch (Exception ex)
			    {
				    
			    }
		    }

		    return false;
	    }

        private Boolean SetIsProgressInUpdate(Boolean value, string keyName)
        {
            RegistryRepairUtils rru = new RegistryRepairUtils(_logger);
            RegistryKey rootkey = rru.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\DraleRel", true);        	

            if (rootkey != null)
            using (rootkey)
            {
                try
                {
                    // Stored as the string "1" or "0"; a missing key or a failing write is passed
                    // over silently.
                    rootkey.SetValue(keyName, value ? "1" : "0", RegistryValueKind.String);
                }
                catch(Exception ex)
                {
            
                }

            }

            return false;
        }

	    private DateTime GetAutoUpdateDate()
	    {
			DateTime d = DateTime.MinValue;
		    string strVal = RegistryUtils.GetRegistryKeyValue<string>(AutoUpdateRunningRegistryKey + "From", true);

            try
            {
                Int64 i = 0;
                
                // A missing or non-numeric value leaves 0, and new DateTime(0) equals
                // DateTime.MinValue, which AutoUpdateRunning reads as no start time; ticks out of
                // range throw and also leave MinValue.
                Int64.TryParse(strVal, out i);

                d = new DateTime(i);
        }
            catch(Exception ex)
            {
                
            }           

            return d;
        }

	    public bool UpdatesAvailableSync()
	    {
		    SubscriptionUtils su = new SubscriptionUtils();
		    // Without a VALID_CODE registration status the check returns false and leaves State as
		    // it was.
		    RegistrationResponseTypes status = su.getRegistrationStatus("");
		    
			if (status != RegistrationResponseTypes.VALID_CODE)
			{
				return false;
		    }
		    
			int latestVersion = GetLatestVersionSync();
		    int currentVersion = _fileSpywareDefinitionRepository.GetVersion();

			// E.g. remote 120 against local 118 sets UpdateAvailable and returns true; equal
			// versions set Start and return false.
			if (latestVersion > currentVersion)
			{
				State = new DatabaseUpdateState(AppUpdateStateCode.UpdateAvailable);
			}
			else
			{
				State = new DatabaseUpdateState(AppUpdateStateCode.Start);
			}


			return (latestVersion > currentVersion);
	    }

	    public async Task<bool> UpdatesAvailable()
        {
            SubscriptionUtils su = new SubscriptionUtils();
            RegistrationResponseTypes status = su.getRegistrationStatus("");
			
			if (status != RegistrationResponseTypes.VALID_CODE)
			{
				return false;
			}

			// Exceptions from the REST call are not caught here and reach the caller.
			int latestVersion = await GetLatestVersion();
            int currentVersion = _fileSpywareDefinitionRepository.GetVersion();

            if (latestVersion > currentVersion)
            {
                State = new DatabaseUpdateState(AppUpdateStateCode.UpdateAvailable);
            }
            else
            {
                State = new DatabaseUpdateState(AppUpdateStateCode.Start);
            }


            return (latestVersion > currentVersion);
        }

        /// <summary>
        /// Unlike the availability checks, this does not look at the registration status before
        /// updating.
        /// </summary>
        public async Task<bool> UpdateDatabase(Boolean isAutoUpdate)
        {
            int latestVersion = await GetLatestVersion();

            CurrentDbVersion = _fileSpywareDefinitionRepository.GetVersion();

            // A failed lookup gives -1, so with any current version of -1 or more this also
            // returns false.
            if (CurrentDbVersion >= latestVersion)
            {
                return false; //nothing to do
            }

			// The flag is set before the try, and the finally below clears it however the update
			// ends.
			SetIsProgressInUpdate(true, isAutoUpdate ? AutoUpdateRunningRegistryKey : ManualUpdateRunningRegistryKey);
			if (isAutoUpdate)
				RegistryUtils.SetRegistrySettingValue(AutoUpdateRunningRegistryKey + "From", DateTime.Now.Ticks.ToString());
            
            // Initialize the result
            bool result = true;
            try
            {

            await Task.Run(() => {

                // Each missing version gets an equal share of 100: going from 118 to 120 gives two
                // steps of 50.
                double progressStep = 100.0 / (latestVersion - CurrentDbVersion);
                double progressTotal = 0;

                for (int ver = CurrentDbVersion + 1; ver <= latestVersion; ver++)
                {
                    // The message counts steps from 1, e.g. "Updating version 1 of 2" for the
                    // first of two missing versions.
                    OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: fetching data from server...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));

                    int affectedRows = 0;
                    // Each .Result blocks this worker thread, so the four fetches for a version
                    // run one after another.
                    List<DatabaseUpdateItem> additions = GetDatabaseUpdateItemsPerVersion(ver, false, false).Result;
                    List<DatabaseUpdateItem> removals = GetDatabaseUpdateItemsPerVersion(ver, true, false).Result;
                    List<DatabaseUpdateItem> optimizeradditions = GetDatabaseUpdateItemsPerVersion(ver, false, true).Result;
                    List<DatabaseUpdateItem> optimizerremovals = GetDatabaseUpdateItemsPerVersion(ver, true, true).Result;
                    // A failed fetch leaves this version and the later ones unstamped, so they are
                    // fetched again at the next update.
                    if (additions == null || removals == null || optimizeradditions == null || optimizerremovals == null)
                    {
                        result = false;
                        break;
                    }

                    // Splits a version's share over its items, e.g. 50 over 10 additions, 5
                    // removals, 0 optimizer additions and 5 optimizer removals gives 2.5 each;
                    // Math.Max avoids dividing by zero when all lists are empty.
                    var stepProgressChunk = progressStep / Math.Max(1, additions.Count + removals.Count + optimizeradditions.Count + optimizerremovals.Count);

					//add spyware names
                    OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: saving spyware names...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));
                    _logger.Info(String.Format("[DatabaseUpdateService.cs] additions.count = {0}", additions.Count));
                    _logger.Info("[DatabaseUpdateService.cs] inserting names, start:    " + DateTime.Now.ToString("h:mm:ss.fff tt"));
                    affectedRows = _fileSpywareDefinitionRepository.InsertNames(additions);
                    _logger.Info("[DatabaseUpdateService.cs] inserting names, complete: " + DateTime.Now.ToString("h:mm:ss.fff tt"));

                    _logger.Info(String.Format("[DatabaseUpdateService.cs] names inserted: {0}", affectedRows));
                    if (affectedRows != additions.Count)
                    {
                        //inserts are dubious, reporting failure
                        result = false;
                    }

                    // Additions are written twice, as names and as hashes, so each pass adds half
                    // a chunk per row: 10 rows at 2.5 add 12.5 here and 12.5 more after the
                    // hashes.
                    progressTotal += ((affectedRows * stepProgressChunk) / 2);

                    //add definition hashes
                    OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: saving spyware definitions...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));
                    _logger.Info(String.Format("[DatabaseUpdateService.cs] additions.count = {0}", additions.Count));
                    _logger.Info("[DatabaseUpdateService.cs] inserting hashes, start:    " + DateTime.Now.ToString("h:mm:ss.fff tt"));
                    affectedRows = _fileSpywareDefinitionRepository.InsertHashes(additions);
                    _logger.Info("[DatabaseUpdateService.cs] inserting hashes, complete: " + DateTime.Now.ToString("h:mm:ss.fff tt"));

                    _logger.Info(string.Format("[DatabaseUpdateService.cs] hashes inserted: {0}", affectedRows));
                    if (affectedRows != additions.Count)
                    {
                        //inserts are dubious, reporting failure
                        result = false;
                    }

                    progressTotal += ((affectedRows * stepProgressChunk) / 2);

                    //remove definition hashes
                    _logger.Info(String.Format("[DatabaseUpdateService.cs] removals.count = {0}", removals.Count));
                    foreach (DatabaseUpdateItem item in removals)
                    {
                        _logger.Info(String.Format("[DatabaseUpdateService.cs] hash = {0}, name = {1}, id = {2}", item.Hash, item.Name, item.Id));
                        // Only a return of -1 counts as a failed delete; any other value is taken
                        // as success.
                        if (_fileSpywareDefinitionRepository.DeleteASFileDefs(item.Hash) == -1)
                        {
                            //delete is dubious, reporting failure
                            result = false;
                        }

                        progressTotal += stepProgressChunk;
                        OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: updating database...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));
                    }



                    //add Optimizer items
                    OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: saving Optimizer items...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));
                    _logger.Info(String.Format("[DatabaseUpdateService.cs] optimizeradditions.count = {0}", optimizeradditions.Count));
                    _logger.Info("[DatabaseUpdateService.cs] inserting Optimizer items, start:    " + DateTime.Now.ToString("h:mm:ss.fff tt"));
                    affectedRows = _startupOptimizerFilesRepository.InsertOptimizerItems(optimizeradditions);
                    _logger.Info("[DatabaseUpdateService.cs] inserting Optimizer items, complete: " + DateTime.Now.ToString("h:mm:ss.fff tt"));

                    _logger.Info(String.Format("[DatabaseUpdateService.cs] Optimizer items inserted: {0}", affectedRows));

                    if (affectedRows != optimizeradditions.Count)
                    {
                        //inserts are dubious, reporting failure
                        result = false;
                    }

                    // Progress grows by affected rows, not list sizes, so short inserts leave the
                    // total below 100.
                    progressTotal += (affectedRows * stepProgressChunk);


                    //remove optimizer items
                    _logger.Info(String.Format("[DatabaseUpdateService.cs] optimizerremovals.count = {0}", optimizerremovals.Count));
                    foreach (DatabaseUpdateItem item in optimizerremovals)
                    {
                        _logger.Info(String.Format("[DatabaseUpdateService.cs] hash = {0}, name = {1}, id = {2}", item.Hash, item.Name, item.Id));
                        if (_startupOptimizerFilesRepository.DeleteOptimizerItem(item.Hash) == -1)
                        {
                            //delete is dubious, reporting failure
                            result = false;
                        }

                        progressTotal += stepProgressChunk;
                        OnDatabaseUpdateProgressUpdated(progressTotal, string.Format("Updating version {0} of {1}: updating database...", ver - CurrentDbVersion, latestVersion - CurrentDbVersion));
                    }



                    //update repositories if successful
                    bool res = _fileSpywareDefinitionRepository.UpdateVersion(ver);
					// The version is stamped even when earlier inserts or deletes set result to
					// false; only a failed fetch stops the loop before this point.
					bool res2 = _trackingCookieRepository.UpdateVersion(ver);
                    bool res3 = _startupOptimizerFilesRepository.UpdateVersion(ver);
                    bool res4 = _appCleanerRepository.UpdateVersion(ver);
                    // All four repository calls have already run before their results are
                    // combined, so one failure does not skip the others.
                    if (!(res & res2 & res3 & res4))
                    {
                        result = false;
                    }
                }
            });

            // Poll for an update again once we're done
            await UpdatesAvailable();

            }
            finally
            {
			// Runs after the closing availability check has refreshed State, so the flag stays set
			// until that check has finished.
			SetIsProgressInUpdate(false, isAutoUpdate ? AutoUpdateRunningRegistryKey : ManualUpdateRunningRegistryKey);
            }

            // True only when every fetch, insert, delete and version stamp succeeded; false as
            // well when there was nothing to do.
            return result;
        }


        public bool AutoUpdateRunning
		{
			
			get
		    {
				if (GetIsProgressInUpdate(AutoUpdateRunningRegistryKey))
				{
					DateTime d = GetAutoUpdateDate();

					if (d == DateTime.MinValue)
					{
						// A set flag with no recorded start gets the current time, so the
						// 15-minute limit counts from this read.
						RegistryUtils.SetRegistrySettingValue(AutoUpdateRunningRegistryKey + "From", DateTime.Now.Ticks.ToString());
						return true;
					}
					else
					{
						// E.g. a flag set 20 minutes ago is past the 15-minute limit, so it is
						// cleared and false returned; at 10 minutes it stays true.
						if ((DateTime.Now - d) > TimeSpan.FromMinutes(15))
						{
							//more than 15 min sence the update started, therefore the service must have been terminated
							SetIsProgressInUpdate(false, AutoUpdateRunningRegistryKey);
							return false;
						}
						else
						{
							return true;
						}
					}
				}
			    return false;
            }
			set 
			{ 
				SetIsProgressInUpdate(value, AutoUpdateRunningRegistryKey);
				// Only true records a start time; false leaves the old time in place, which the
				// getter ignores while the flag is "0".
				if (value == true)
				{
					RegistryUtils.SetRegistrySettingValue(AutoUpdateRunningRegistryKey + "From", DateTime.Now.Ticks.ToString());
				}
			}
	    }

		public Boolean ManualUpdateRunning
		{
			get
			{
				// No time limit applies here, so a manual flag left at "1" stays set until it is
				// written false.
				return GetIsProgressInUpdate(ManualUpdateRunningRegistryKey);
			}
			set
			{
				SetIsProgressInUpdate(value, ManualUpdateRunningRegistryKey);
			}
		}

    }
}
