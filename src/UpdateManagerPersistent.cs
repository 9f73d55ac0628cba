/*
 * Keeps one shared record per known update (new and hidden flags, download path and progress,
 * pause state, implicit download error counts), along with notification and check timestamps and a
 * list of product versions excluded from management, and persists it all as XML that is compressed
 * on disk. The static members all work on the single Instance and find an update's record by
 * matching its Id, so Load, which replaces Instance with the deserialized copy, should run before
 * any state is read or changed. Single-item setters save at once, while several bulk operations
 * leave saving to the caller or to a later Save. RefreshUpdateHistories keeps the records in step
 * with each fetch: it creates records for newly seen updates and drops records that stay absent.
 * Load and Save are serialized by one process-local mutex, and Save raises SavePerformed when it
 * finishes.
 */
using JaldeMex.SesuBrick.DAD;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Xml.Serialization;
using System.Threading;

namespace JaldeMex.SoftwareUpdate
{
    public class UpdateManagerPersistent
    {
		#region Savesection Singleton
        /// <summary>
        /// Load reassigns this field, so every accessor goes through Instance on each call instead
        /// of keeping a reference, which would go stale after a Load.
        /// </summary>
        internal static UpdateManagerPersistent Instance = new UpdateManagerPersistent();

		/// <summary>
		/// Unnamed, so it only orders Load and Save between threads of this process. Mutex
		/// ownership belongs to a thread, so each WaitOne is paired with a ReleaseMutex on the same
		/// thread in a finally block.
		/// </summary>
		private static readonly Mutex SaveFileMutex = new Mutex();

		/// <summary>
		/// callback to get maximum size for implicit download
		/// </summary>
		/// <returns></returns>
        public delegate long GetMaxSize();

		/// <summary>
		/// callback to get maximum size for implicit download
		/// </summary>
        public static GetMaxSize GetMaxImplicitDownloadSizeCallback = null;

        /// <summary>
        /// These are public instance fields so that XmlSerializer writes them to the file. The
        /// static properties below only forward to them and are not serialized.
        /// </summary>
        public DateTime LastInfoOnNewCriticalUpdatesPersistent;
        public DateTime LastInfoOnAvailableCriticalUpdatesPersistent;
        public DateTime LastInfoOnNewNormalUpdatesPersistent;

        public int CheckForUpdatesFailedCounterPersistent;
        public DateTime CheckForUpdatesFailedLastIncreasedPersistent;

        public DateTime LastCheckForUpdatesStartTimePersistent;
        public DateTime LastSuccessfulCheckForUpdatesEndTimePersistent;

        /// <summary>
        /// Static, so it is not part of the serialized file and falls back to 20 in every process.
        /// RefreshUpdateHistories uses it as its removal threshold.
        /// </summary>
        private static int _maxNumberNotFetchedDuringChecks = 20;
        // counts the total number of cyclic checks since sesu startup / since xml file seen the first time
        public int NumCyclicChecksTotal;
        // counts the number of failed cyclic checks since sesu startup / since xml file seen the first time
        public int NumCyclicChecksFailed;

        /// <summary>
        /// Keeps the list of updates
        /// Gets persisted/read from disk
        /// </summary>
        public List<UpdateHistory> UpdateHistoriesPersistent = new List<UpdateHistory>();

        /// <summary>
        /// Keeps the list of self managed product versions
        /// Gets persisted/read from disk
        /// </summary>
        public List<ProductDescription> UnmanagedProductVersions = new List<ProductDescription>();

		/// <summary>
		/// timestamp of the last upload of the internet connection statistic
		/// </summary>
		public DateTime LastUploadInternetConnectionStatistic = DateTime.MinValue;

        /// <summary>
        /// Sets the static thresholds to 2 errors, 4 errors and a two-minute block window, so tests
        /// can reach both error levels and see the window expire within minutes.
        /// </summary>
        public static void ReduceImplicitDownloadErrorLevelsForUnitTestsOnly()
        {
            MaxImplicitErrorToReach = 2;
            MaxImplicitErrorToReach_2 = 4;
            ImplicitErrorLevels = new TimeSpan(00, 02, 00);
        }

        /// <summary>
		/// Raised after the persistency data was saved.
		/// </summary>
        public static event EventHandler SavePerformed;

		/// <summary>
		/// The limits are static, so each construction resets them for the whole process: 20 errors
		/// for level 1, 40 for level 2 and a 7-day window in which level 1 blocks implicit
		/// downloads.
		/// </summary>
		private UpdateManagerPersistent()
        {
            MaxImplicitErrorToReach = 20;
            MaxImplicitErrorToReach_2 = 40;
            ImplicitErrorLevels = new TimeSpan(7, 0, 0, 0);

            if (Global.AreSesuCyclesInSpeedupMode())
            {
                // with default timer settings the implicit download tests would last hours
                ReduceImplicitDownloadErrorLevelsForUnitTestsOnly();
            }
        }

        public static DateTime LastInfoOnNewCriticalUpdates
        {
            get => Instance.LastInfoOnNewCriticalUpdatesPersistent;
	        set => Instance.LastInfoOnNewCriticalUpdatesPersistent = value;
        }

        public static DateTime LastInfoOnAvailableCriticalUpdates
        {
            get => Instance.LastInfoOnAvailableCriticalUpdatesPersistent;
	        set => Instance.LastInfoOnAvailableCriticalUpdatesPersistent = value;
        }

        public static DateTime LastInfoOnNewNormalUpdates
        {
            get => Instance.LastInfoOnNewNormalUpdatesPersistent;
	        set => Instance.LastInfoOnNewNormalUpdatesPersistent = value;
        }

        /// <summary>
        /// All three timestamps get the same instant, taken once, and the change is saved straight
        /// away.
        /// </summary>
        public static void SetLastInfosToNowAndSave()
        {
            DateTime now = DateTime.Now;
            LastInfoOnNewNormalUpdates = now;
            LastInfoOnAvailableCriticalUpdates = now;
            LastInfoOnNewCriticalUpdates = now;
            Save();
        }

        /// <summary>
        /// DateTime.MinValue serves as the marker for no notification given yet, so each timestamp
        /// is older than any interval a caller may compare it against.
        /// </summary>
        public static void ResetLastInfoTimesAndSave()
        {
            DateTime minTimeStamp = DateTime.MinValue;
            LastInfoOnNewNormalUpdates = minTimeStamp;
            LastInfoOnAvailableCriticalUpdates = minTimeStamp;
            LastInfoOnNewCriticalUpdates = minTimeStamp;
            Save();
        }

        public static DateTime LastCheckForUpdatesStartTime
        {
            get => Instance.LastCheckForUpdatesStartTimePersistent;
	        set => Instance.LastCheckForUpdatesStartTimePersistent = value;
        }

        public static DateTime LastSuccessfulCheckForUpdatesEndTime
        {
            get => Instance.LastSuccessfulCheckForUpdatesEndTimePersistent;
	        set => Instance.LastSuccessfulCheckForUpdatesEndTimePersistent = value;
        }

        public static int CheckForUpdatesFailedCounter
        {
            get => Instance.CheckForUpdatesFailedCounterPersistent;
	        set => Instance.CheckForUpdatesFailedCounterPersistent = value;
        }

        public static DateTime CheckForUpdatesFailedLastIncreased
        {
            get => Instance.CheckForUpdatesFailedLastIncreasedPersistent;
	        set => Instance.CheckForUpdatesFailedLastIncreasedPersistent = value;
        }

        /// <summary>
        /// Determines whether this update is new
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        public static bool IsNew(ISesuUpdate update)
        {
            // An update that has no record counts as not new. The missing record is only logged,
            // not created.
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            bool isNew = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                isNew = history.IsNew;
            }
            else
            {
                Log.Error(Resources.IsNew_didnt_find_History + update.Title);
            }

            return isNew;
        }

        /// <summary>
        /// Sets the update to already seen
        /// </summary>
        /// <param name="update"></param>
        public static void SetToAlreadySeen(ISesuUpdate update)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            // Saves only when the flag actually goes from true to false, so repeated calls for an
            // update already seen cause no disk write.
            bool changed = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                if (history.IsNew)
                {
                    changed = true;
                }
                history.IsNew = false;
            }
            else
            {
                Log.Error(Resources.SetToAlreadySeen_didnt_find_History + update.Title);
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// Marks all updates as already seen
        /// </summary>
        public static void SetAllUpdatesToAlreadySeen()
        {
            // Saves every time, even when the list is empty or every record is already marked
            // seen.
            Log.Information(Resources.SetAllUpdatesToAlreadySeen_number_of_UpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                history.IsNew = false;
            }

            Save();
        }

        public static void SetAllUpdatesToNew()
        {
            // Marks every record as new again and saves, which in effect undoes
            // SetAllUpdatesToAlreadySeen.
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                history.IsNew = true;
            }

            Save();
        }


        /// <summary>
        /// Determines whether this update is hidden
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        public static bool IsHidden(ISesuUpdate update)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            // An update that has no record counts as not hidden.
            bool isHidden = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                isHidden = history.IsHidden;
            }
            else
            {
                Log.Error(Resources.IsHidden_didnt_find_History + update.Title);
            }

            return isHidden;
        }

        /// <summary>
        /// Sets the hidden status of the update
        /// </summary>
        /// <param name="update"></param>
        public static void SetHiddenState(ISesuUpdate update, bool newState)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            // The flag is assigned in any case, but the file is written only when the new value
            // differs from the stored one.
            bool changedStatus = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                if (newState != history.IsHidden)
                {
                    changedStatus = true;
                }
                history.IsHidden = newState;
            }
            else
            {
                Log.Error(Resources.SetHiddenState_didnt_find_History + update.Title);
            }

            if (changedStatus)
            {
                Save();
            }
        }

        /// <summary>
        /// Sets the hidden flag of all updates to false (un-hides all updates)
        /// </summary>
        public static void UnHideAllUpdates()
        {
            // Clears the hidden flag on every record and then saves unconditionally.
            Log.Information(Resources.UnHideAllUpdates_number_of_UpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                history.IsHidden = false;
            }

            Save();
        }

		/// <summary>
		/// gets a list string, where the strings contain all IDs of hidden updates
		/// </summary>
		/// <returns></returns>
        internal static List<string> GetHiddenUpdateIds()
        {
            Log.Information(Resources.GetHiddenUpdatesIds_number_of_UpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            // Ids are returned in list order, and the list is empty when nothing is hidden.
            List<string> hiddenUpdateIds = new List<string>();
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                if (history.IsHidden)
                {
                    hiddenUpdateIds.Add(history.Id.ToString());
                }
            }

            Log.Information(Resources.GetHiddenUpdatesIds_numberOfIds + hiddenUpdateIds.Count.ToString() + Resources.GetHiddenUpdatesIds_numberOfUpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());

			return hiddenUpdateIds;
        }

        /// <summary>
        /// Gets the current download path, even if the download was canceled or paused before
        /// </summary>
        public static string GetLastSuccessfulDownloadPath(ISesuUpdate update)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            // Returns an empty string when no record exists, which IsFullyDownloaded reads as not
            // downloaded.
            string downloadPath = string.Empty;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                downloadPath = history.LastSuccessfulDownloadPath;
            }

            else
            {
                Log.Error(Resources.GetLastSuccessfulDownloadPath_didnt_find_History + update.Title);
            }

            return downloadPath;
        }

        /// <summary>
        /// Determines whether the update is fully downloaded, even if the download was canceled or paused before
        /// </summary>
        public static bool IsFullyDownloaded(ISesuUpdate update)
        {
            // A download still in progress counts as not fully downloaded, even if a path from an
            // earlier finished download is stored.
            return (!update.IsDownloadBusy) && (!String.IsNullOrEmpty(GetLastSuccessfulDownloadPath(update)));
        }

        #endregion

        #region Implicit download errors / limits
        /// <summary>
        /// Thresholds used together: MaxImplicitErrorToReach is the level 1 error count,
        /// MaxImplicitErrorToReach_2 the level 2 count, and ImplicitErrorLevels how long level 1
        /// blocks after it was last reached.
        /// </summary>
        internal static int MaxImplicitErrorToReach { get; private set; }
        internal static int MaxImplicitErrorToReach_2 { get; private set; }
        internal static TimeSpan ImplicitErrorLevels { get; private set; }

		/// <summary>
		/// Determines whether the download was paused or canceled by the user while the implicit download error limits are not reached.
		/// </summary>
		public static bool IsDownloadPausedOrCanceled(ISesuUpdate update)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            // Returns false when no record exists.
            bool ret = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                bool isPausedByUser = history.IsCancelledOrPausedByUser;
                // The limit counts as reached at level 2 for good, or at level 1 while the window
                // lasts. Example with the defaults: 25 errors and level 1 reached 3 days ago is
                // reached (25 >= 20 and 3 days < 7), while at 8 days ago it is not, because 25 <
                // 40.
                bool limitReached = history.NumberImplicitDownloadErrors >= MaxImplicitErrorToReach_2 ||
                    (history.NumberImplicitDownloadErrors >= MaxImplicitErrorToReach && (DateTime.Now - history.ImplicitDownloadErrorLevel1LastReached) < ImplicitErrorLevels);
                // True only for a user pause while no limit applies, so once the error limit is
                // reached the update is no longer reported as paused by the user.
                ret = isPausedByUser && !limitReached;
                Log.Information(Resources.IsDownloadPausedOrCanceled_summary, ret, update.Id, history.IsPaused, history.IsCancelledOrPausedByUser, history.NumberImplicitDownloadErrors, history.ImplicitDownloadErrorLevel1LastReached);
            }
            else
            {
                Log.Error(Resources.IsDownloadPausedOrCanceled_not_found + update.Title);
            }

            return ret;
        }

        /// <summary>
        /// Determines if the update is allowed for implicit download
        /// (the update can either be a failing download, that is resumable or a new download)
        /// </summary>
        public static bool IsAllowedForImplicitDownload(ISesuUpdate update)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }
          
            
            // Starts as false, so an update with no record is never allowed.
            bool isAllowed = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                bool isPausedByUser = history.IsCancelledOrPausedByUser;
                // to be exact, we should not use now, but the timestamp of the last implicit download => latency will be (at most) the "CheckInterval"
                bool limitReached = history.NumberImplicitDownloadErrors >= MaxImplicitErrorToReach_2 ||
                    (history.NumberImplicitDownloadErrors >= MaxImplicitErrorToReach && (DateTime.Now - history.ImplicitDownloadErrorLevel1LastReached) < ImplicitErrorLevels);
                // Both checks mirror IsDownloadPausedOrCanceled: an explicit user pause or a
                // reached error limit each block the implicit download.
                isAllowed = (!isPausedByUser) && (!limitReached);
                Log.Information(Resources.IsAllowedForImplicitDownload_summary, isAllowed, update.Id, history.IsPaused, history.IsCancelledOrPausedByUser, history.NumberImplicitDownloadErrors, history.ImplicitDownloadErrorLevel1LastReached);
            }
            else
            {
                Log.Error(Resources.IsAllowedForImplicitDownload_not_found + update.Title);
            }

            // An undefined update type overrides the record and is never allowed.
            if (update.UpdateType == JaldeMex.SesuBrick.DAD.UpdateType.Undefined)
            {
                Log.Information(Resources.IsAllowedForImplicitDownload_undefined + update.Title);
                isAllowed = false;
            }

            // The size limit is checked only when the update is still allowed and a callback has
            // been set. Without a callback there is no size limit.
            if (isAllowed && GetMaxImplicitDownloadSizeCallback != null)
            {
                // A strict comparison, so a download exactly at the limit is still allowed.
                // Example: size 600 against a limit of 500 is refused, and 500 against 500 passes.
                // The callback is called again for the log line.
                if (update.DownloadSize > GetMaxImplicitDownloadSizeCallback())
                {
                    Log.Information(Resources.IsAllowedForImplicitDownload_size + update.Title);
                    Log.Information(Resources.summary + update.DownloadSize.ToString() + Resources.limit + GetMaxImplicitDownloadSizeCallback().ToString());
                    isAllowed = false;
                }
            }

            return isAllowed;
        }

        /// <summary>
        /// Markes a failed download as failed, which will lead to not allowing implicit downloads after several failures
        /// </summary>
        /// <param name="update">The associated update</param>
        public static void IncreaseImplicitDownloadErrors(ISesuUpdate update, out bool level1Reached, out bool level2Reached)
        {
	        if (update == null)
	        {
		        throw new ArgumentNullException(Resources.argumentNull);
			}

            // Both flags stay false when no record exists.
            level1Reached = level2Reached = false;
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                // The count is only increased here and is not saved. It reaches disk with the next
                // Save, such as the one in SetDownloadProgress.
                ++history.NumberImplicitDownloadErrors;
                Log.Information(Resources.IncreaseImplicitDownloadErrors_count, history.NumberImplicitDownloadErrors, update.Id);

                // Equality rather than >=, so each level is signaled once, when the count first
                // hits it. With the defaults, the 20th error stamps the time and sets
                // level1Reached, the 21st to 39th errors signal nothing, the 40th sets
                // level2Reached, and later errors signal nothing. The timestamp is not refreshed
                // after the 20th error.
                if (history.NumberImplicitDownloadErrors == MaxImplicitErrorToReach)
                {
                    history.ImplicitDownloadErrorLevel1LastReached = DateTime.Now;
                    level1Reached = true;
                }
                if (history.NumberImplicitDownloadErrors == MaxImplicitErrorToReach_2)
                {
                    level2Reached = true;
                }
            }
            else
            {
                Log.Error(Resources.IncreaseImplicitDownloadErrors_not_found + update.Title);
            }
        }
        #endregion

		public static UpdateHistory GetUpdateHistory(ISesuUpdate update)
		{
			if (update == null)
			{
				throw new ArgumentNullException(Resources.argumentNull);
			}

			// List.Find returns null when no record has this Id, so callers must handle null.
			return Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
		}

        /// <summary>
        /// Sets the download progress and update the update history
        /// </summary>
        public static void SetDownloadProgress(ISesuUpdate update, string successPath, int downloadProgress, long bytesDownloaded, bool isPaused)
        {
	        if (update == null)
	        {
		        throw new ArgumentNullException(Resources.argumentNull);
			}

            // All four values are written together, so path, progress, byte count and pause state
            // stay consistent in the record.
            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                history.LastSuccessfulDownloadPath = successPath;
                history.DownloadProgress = downloadProgress;
                history.BytesDownloaded = bytesDownloaded;
                history.IsPaused = isPaused;
            }
            else
            {
                Log.Error(Resources.SetDownloadProgress_not_found + update.Title);
            }
            // Saves even when no record was found.
            Save();
        }

        /// <summary>
        /// Marks an update as canceled by user or by application shutdown
        /// </summary>
        /// <param name="update"></param>
        public static void MarkDownloadAsCancelledOrPausedByUser(ISesuUpdate update)
        {
            MarkDownloadAsCancelledOrPausedByUser(update, true);
        }

        public static void ClearDownloadAsCancelledOrPausedByUser(ISesuUpdate update)
        {
            MarkDownloadAsCancelledOrPausedByUser(update, false);
        }

        /// <summary>
        /// Shared by the public mark and clear methods. The flag feeds both
        /// IsDownloadPausedOrCanceled and IsAllowedForImplicitDownload, and each call saves.
        /// </summary>
        private static void MarkDownloadAsCancelledOrPausedByUser(ISesuUpdate update, bool isCancelled)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                history.IsCancelledOrPausedByUser = isCancelled;
            }
            else
            {
                Log.Error(Resources.MarkDownloadAsCancelledOrPausedByUser_not_found + update.Title);
            }
            Save();
        }

        /// <summary>
        /// Sets the path where the downloaded update file is saved
        /// </summary>
        public static void SetLastSuccessfulDownloadPath(ISesuUpdate update, string path)
        {
            if (update == null) { throw new ArgumentNullException(Resources.argumentNull); }

            UpdateHistory history = Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == update.Id);
            if (history != null)
            {
                history.LastSuccessfulDownloadPath = path;
            }
            else
            {
                Log.Error(Resources.SetLastSuccessfulDownloadPath_not_found + update.Title);
            }

            // Saves even when no record was found.
            Save();
        }

        /// <summary>
        /// Sets the update history to an empty list
        /// </summary>
        public static void ClearUpdateHistories()
        {
            Log.Information(Resources.ClearUpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            // The cleared list is not saved here. Until the next Save the file still holds the old
            // records, and a Load would bring them back.
            Instance.UpdateHistoriesPersistent.Clear();
        }

        /// <summary>
        /// Clears the paths of all downloaded files
        /// </summary>
        public static void ClearLastSuccessfulDownloadPaths()
        {
            // Only forgets the paths. Files stay on disk and nothing is saved. After this,
            // IsFullyDownloaded is false for every update.
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                history.LastSuccessfulDownloadPath = String.Empty;
            }
        }

        /// <summary>
        /// Resets the error counter of failed download for all updates, so that implicit download is reactivated for them
        /// </summary>
        public static void ResetAllImplicitDownloadErrors()
        {
            // Also clears the user pause flag, so both blockers are lifted. The level 1 timestamp
            // stays, but it only counts once the count reaches the level 1 threshold again, and at
            // that point IncreaseImplicitDownloadErrors overwrites it. Nothing is saved here.
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                history.NumberImplicitDownloadErrors = 0;
                history.IsCancelledOrPausedByUser = false;
            }
        }

        /// <summary>
        /// Deletes all download that have saved paths
        /// </summary>
        public static void DeleteDownloadedFiles()
        {
            // Declared outside the try so the catch can log the path that was being handled when
            // the failure happened.
            string path = String.Empty;
            try
            {
                foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
                {
                    path = history.LastSuccessfulDownloadPath;
                    if (!String.IsNullOrEmpty(path))
                    {
                        // The path is cleared before the delete. If the delete throws, that record
                        // has already lost its path, while the records after it keep theirs,
                        // because the exception ends the loop.
                        history.LastSuccessfulDownloadPath = String.Empty;
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, Resources.DeleteDownloadedFiles_failed, path);
            }
        }

        public static void AddUnmanagedProductVersion(ProductDescription productDescription)
        {
            if (productDescription == null)
            {
                throw new ArgumentNullException(Resources.productDescription);
            }

            // A product counts as already present when Code matches and Version matches ignoring
            // case, so no such duplicates are added. The change is not saved here.
            if (!IsProductVersionUnmanaged(productDescription))
            {
                Instance.UnmanagedProductVersions.Add(productDescription);
            }
        }

        public static bool RemoveUnmanagedProductVersion(ProductDescription productDescription)
        {
            if (productDescription == null)
            {
                throw new ArgumentNullException(Resources.productDescription);
            }

            ProductDescription productDescriptionFound = null;
            // Uses the same matching rule as IsProductVersionUnmanaged. Only the first match is
            // removed, and the result tells whether one was found.
            foreach (ProductDescription unamagedProuctDescription in Instance.UnmanagedProductVersions)
            {
                if ((unamagedProuctDescription.Code == productDescription.Code) && unamagedProuctDescription.Version.Equals(productDescription.Version, StringComparison.InvariantCultureIgnoreCase))
                {
                    productDescriptionFound = unamagedProuctDescription;
                    break;
                }
            }

            if (productDescriptionFound != null)
            {
                Instance.UnmanagedProductVersions.Remove(productDescriptionFound);
            }

            return productDescriptionFound != null;
        }

        public static bool IsProductVersionUnmanaged(ProductDescription productDescription)
        {
            if (productDescription == null)
            {
                throw new ArgumentNullException(Resources.productDescription);
            }

            ProductDescription productDescriptionFound = null;
            // A linear scan: Code must be equal and Version equal ignoring case under the
            // invariant culture.
            foreach (ProductDescription unamagedProuctDescription in Instance.UnmanagedProductVersions)
            {
                if ((unamagedProuctDescription.Code == productDescription.Code) && unamagedProuctDescription.Version.Equals(productDescription.Version, StringComparison.InvariantCultureIgnoreCase))
                {
                    productDescriptionFound = unamagedProuctDescription;
                    break;
                }
            }

            return productDescriptionFound != null;
        }

        public static UpdateHistory GetHistoryById(string id)
        {
            // Matches Id directly and returns null when there is no record.
            return Instance.UpdateHistoriesPersistent.Find(entry => entry.Id == id);
        }

        /// <summary>
        /// Gets or sets the maximum number of not fetched updates until a history item is removed from the persistency database
        /// (e.g. if an install disc is replaced by another disc with other data that also contain downloads/updates)
        /// </summary>
        public static int MaxNumberNotFetchedDuringChecks
        {
            // Unlike the instance fields, this value is static and is not stored in the data file.
            get { return _maxNumberNotFetchedDuringChecks; }
            set { _maxNumberNotFetchedDuringChecks = value; }
        }

        #region Load and Save
        /// <summary>
        /// CompressedFileName is the form kept on disk. DecompressedFileName is only a temporary
        /// XML file that Load and Save create and then delete.
        /// </summary>
        public const String CompressedFileName = "UpdateManagerData";
        public const String DecompressedFileName = "UpdateManagerData.xml";

        /// <summary>
        /// Both Load and Save build their two file paths under this directory.
        /// </summary>
        public static string XmlFileDirectory { get => Constants.SesuLocalAppDataDirectory; }

		/// <summary>
		/// Loads the persistency data of the manager from disk
		/// </summary>
		public static void Load()
        {
            // Both paths are built before the try, so neither can throw inside the locked section.
            string compressedFilePath = Path.Combine(XmlFileDirectory, CompressedFileName);
            string decompressedFilePath = Path.Combine(XmlFileDirectory, DecompressedFileName);
            try
            {
				SaveFileMutex.WaitOne();

				// read from compressed file, if it exists
                if (File.Exists(compressedFilePath))
                {
                    FileCompression.DecompressFile(compressedFilePath, decompressedFilePath);
                }

                // preserve backward compatibility: if the uncompressed file is there - read it
                // clause is intentionally placed outside of the first clause, as the compressed file could fail to be decompressed
                if (File.Exists(decompressedFilePath))
                {
                    // When this file exists, Instance is replaced entirely by the deserialized
                    // object. When neither file exists, or an exception is caught, the current
                    // Instance stays in use.
                    using (FileStream fileStream = new FileStream(decompressedFilePath, FileMode.Open))
                    {
                        XmlSerializer x = new XmlSerializer(typeof(UpdateManagerPersistent));
                        Instance = (UpdateManagerPersistent)x.Deserialize(fileStream);
                    }

                    // Removes the temporary XML once it has been read, so only the compressed file
                    // remains.
                    File.Delete(decompressedFilePath);
                }
                else
                {
                    Log.Information(Resources.XmlFilePath + decompressedFilePath);
                }

                Log.Information(Resources.NumberOfUpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            }
            catch (Exception ex)
            {
                Log.Error(ex, Resources.UpdateManagerPersistent_Load_failed);
            }
            finally
            {
				SaveFileMutex.ReleaseMutex();
            }
        }

		/// <summary>
        /// Saves the persistency data of the manager to disk
        /// </summary>
        public static void Save()
		{
			string compressedFilePath = Path.Combine(XmlFileDirectory, CompressedFileName);
			string decompressedFilePath = Path.Combine(XmlFileDirectory, DecompressedFileName);
			try
			{
				SaveFileMutex.WaitOne();

				if (!Directory.Exists(XmlFileDirectory))
				{
					// Creates the directory on the first save, since the FileStream below cannot
					// create missing folders.
					Directory.CreateDirectory(XmlFileDirectory);
				}

				// FileMode.Create overwrites any earlier XML, so a shorter document leaves no
				// leftover bytes from the previous one.
				FileStream fileSteam = new FileStream(decompressedFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				using (fileSteam)
				{
					XmlSerializer x = new XmlSerializer(typeof(UpdateManagerPersistent));
					x.Serialize(fileSteam, Instance);
				}

				// Compresses the finished XML into the data file and then deletes the plain copy,
				// matching what Load expects to find.
				FileCompression.CompressFile(decompressedFilePath, compressedFilePath);
				File.Delete(decompressedFilePath);
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so callers such as the setters never see a
				// failed save.
				Log.Error(ex, Resources.UpdateManagerPersistent_Save_failed);
			}
			finally
			{
				SaveFileMutex.ReleaseMutex();
			}

			// Raised after the mutex is released, and even when the save failed. Sender and
			// arguments are both null.
			SavePerformed?.Invoke(null, null);
		}
		#endregion

		/// <summary>
		/// Deletes unused update histories and notifies every fetched update that it was fetched, so that unused update
		/// histories can be found in the next cycle
		/// </summary>
		/// <param name="lastFetchedUpdates"></param>
		public static void RefreshUpdateHistories(List<ISesuUpdate> lastFetchedUpdates)
        {
            Log.Information(Resources.RefreshUpdateHistories_number_of_UpdateHistories + Instance.UpdateHistoriesPersistent.Count.ToString());
            // Records are collected first and removed after the loop, because changing a List
            // while a foreach walks it throws InvalidOperationException.
            List<UpdateHistory> historiesToRemove = new List<UpdateHistory>();
            foreach (UpdateHistory history in Instance.UpdateHistoriesPersistent)
            {
                if (lastFetchedUpdates.Exists(update => update.Id == history.Id))
                {
                    // Being fetched again resets the miss count to zero, so only consecutive
                    // misses count.
                    history.NumberNotFetchedDuringChecks = 0;
                }
                else
                {
                    ++history.NumberNotFetchedDuringChecks;
                    // A strict comparison: with the default of 20, a record absent from 21
                    // refreshes in a row is removed on the 21st.
                    if (history.NumberNotFetchedDuringChecks > MaxNumberNotFetchedDuringChecks)
                    {
                        historiesToRemove.Add(history);
                    }
                }
            }

            // remove histories outside the loop to avoid access exception
            foreach (UpdateHistory history in historiesToRemove)
            {
                Instance.UpdateHistoriesPersistent.Remove(history);
                Log.Information(Resources.RemovedFromHistory + history.Id);
            }

            foreach (ISesuUpdate update in lastFetchedUpdates)
            {
                // New records are added only after the removals, marked as new and stamped with
                // the time they were first seen. Updates that already have a record keep their
                // flags.
                if (!Instance.UpdateHistoriesPersistent.Exists(entry => entry.Id == update.Id))
                {
                    UpdateHistory newHistory = new UpdateHistory() { Id = update.Id, IsNew = true, FirstDetected = DateTime.Now };
                    Instance.UpdateHistoriesPersistent.Add(newHistory);

                    Log.Information(Resources.AddedToList + update.Id);
                }
            }

            // Saves on every call, since miss counts change on almost every refresh.
            Save();
        }
    }
}
