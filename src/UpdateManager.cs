using JaldeMex.SesuBrick.DAD;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Timers;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// This class is responsible for the interaction with the update server.
    /// </summary>
    public static class UpdateManager
    {
        #region Private members

        /// <summary>
        /// Timer that triggers the cyclic check for updates.
        /// It is declared as a readonly static member in order to avoid that it is garbage collected.
        /// </summary>
        private static readonly Timer tCheckForUpdates = new Timer();

        /// <summary>
        /// Set only when the cycle timer, ForceCyclicCheck or FireCyclicCheckTimerElapsed started a
        /// check. bgWorkerCheckForUpdates_RunWorkerCompleted clears it and then calls
        /// CompleteCyclicCheckForUpdates. A check started directly through StartNewCheckForUpdates
        /// leaves it false, so that check never runs the cyclic completion steps: no implicit
        /// downloads, no notification bookkeeping and no statistic.
        /// </summary>
        private static bool flagCheckForUpdateAfterDownloads = false;

        /// <summary>Start time of the check for updates started by the last cycle.</summary>
        private static DateTime cycleStartTime;
        /// <summary>
        /// Null until StartCyclicCheckForUpdates or FireCyclicCheckTimerElapsed sets it.
        /// CheckNotificationSettings, FinalizeCyclicCheckForUpdates and
        /// MustInformOnCheckForUpdatesFailed read it without a null check.
        /// </summary>
        private static INotificationSettings notificationSettings;
        /// <summary>
        /// Null means no automatic download is started. The cycle code reads it through "?." and
        /// "?? false", so a null value counts as "automatic download not checked".
        /// </summary>
        private static IDownloadSettings downloadSettings;
        #endregion

        #region Private

        /// <summary>
        /// True between a successful cyclic check that started implicit downloads and the later
        /// call to FinalizeCyclicCheckForUpdates. FinalizeCyclicCheckForUpdates resets it to false
        /// at its end.
        /// </summary>
        private static bool isWaitingForImplicitDownloadToFinishCyclicCheck = false;

        /// <summary>
        /// Replaced as a whole, never changed in place. Readers that hold the old collection keep a
        /// consistent snapshot.
        /// </summary>
        private static ReadOnlyCollection<ISesuUpdate> availableUpdates;
        private static ReadOnlyCollection<ISesuUpdate> hiddenUpdates;
        private static ISesuMainWindow mainWindow;

        /// <summary>
        /// Cleared and filled by the background worker on every check. AvailableUpdates and
        /// HiddenUpdates are separate lists, built from it by PrepareFetchedUpdatesForUse.
        /// </summary>
        private static readonly List<ISesuUpdate> fetchedUpdates;
        private static readonly SesuConnect sesuConnect;

        private static CheckForUpdatesResult lastCheckForUpdatesResult;
        private static bool isCheckForUpdatesOngoing;

        // object used to avoid parallel execution of StartNewCheckForUpdates
        private static readonly Object isCheckForUpdatesOngoingLock = new Object();
        // Object used to perform the check for updates asynchronously
        private static readonly BackgroundWorker bgWorkerCheckForUpdates;
        #endregion

        private static readonly Object configuredProductsLock = new Object();
        /// <summary>
        /// Guarded by configuredProductsLock for every assignment. Null until products are
        /// configured; CheckedProducts returns an empty collection in that case.
        /// </summary>
        private static List<ProductDescription> checkedProducts;
        private static string lastCheckForUpdatesError = string.Empty;
        private static readonly Object watcherDirLock = new Object();

        // object used to perform asynchrone call to get each product updates validity
        private static readonly BackgroundWorker bgWorkerEndUpdateValidityCheck;

        #region Constructor

        /// <summary>
        /// Order matters here. The collections must exist before the background workers can be
        /// wired, and the persistent data is loaded before any check can read the last check times.
        /// Any failure is logged and then rethrown, which makes the type unusable for the rest of
        /// the process.
        /// </summary>
        static UpdateManager()
        {
            try
            {
                // fetchedUpdates list is used in PrepareFetchedUpdatesForUse to prepare availableUpdates and hiddenUpdates that are used to display ISM and update History
                fetchedUpdates = new List<ISesuUpdate>();
                // At first both properties wrap an empty list of their own. This way callers see
                // empty collections, never null, before the first successful check.
                AvailableUpdates = new ReadOnlyCollection<ISesuUpdate>(new List<ISesuUpdate>());
                HiddenUpdates = new ReadOnlyCollection<ISesuUpdate>(new List<ISesuUpdate>());

                // Must come before any check reads UpdateManagerPersistent: last check times, the
                // failure counter and hidden updates.
                UpdateManagerPersistent.Load();
                sesuConnect = new SesuConnect
                {
                    SesuProxyDescription = RegistryUtilities.GetProxyDescription()
                };

                Log.Information(StringTable.LoadString67() + sesuConnect.Version);
                //bgWorkerCheckForUpdates is used to get all the updates asynchronously
                bgWorkerCheckForUpdates = new BackgroundWorker
                {
                    WorkerReportsProgress = true
                };
                // RunWorkerCompleted is raised on the synchronization context that was current
                // when RunWorkerAsync was called. When there is none, it runs on a pool thread,
                // which is why the completed handler takes the lock itself.
                bgWorkerCheckForUpdates.DoWork += new DoWorkEventHandler(bgWorkerCheckForUpdates_DoWork);
                bgWorkerCheckForUpdates.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorkerCheckForUpdates_RunWorkerCompleted);
                bgWorkerEndUpdateValidityCheck = new BackgroundWorker
                {
                    WorkerReportsProgress = true
                };
                // No completion handler is attached. The result is reported only through
                // EndUpdateValidityCheck, which DoWork raises on the worker thread.
                bgWorkerEndUpdateValidityCheck.DoWork += new DoWorkEventHandler(bgWorkerEndUpdateValidityCheck_DoWork);
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.LoadString68());
                throw;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// This event is raised, on the condition that the user has configured to be informed.
        /// In the event, there are arguments that the expert shall interpret in order to decide
        /// on whether or not to trigger a talk on the GUI.
        /// </summary>
        public static event EventHandler<InformOnUpdateEventArgs> InformOnUpdate;

        /// <summary>
        /// This event is raised when requested by the UpdateManagerPersistent class
        /// if updates have been checked with a failure too many times in a row.
        /// </summary>
        public static event EventHandler InformOnCheckForUpdatesFailed;
        #endregion

        /// <summary>
        /// Call these methods to setup the download settings. 
        /// In further cyclic checks, updates will automatically be downloaded if they do not require confirmation for download.
        /// </summary>
        public static void ResetDownloadSettings()
        {
            // After this, cycles start no automatic downloads until StartCyclicCheckForUpdates or
            // FireCyclicCheckTimerElapsed supplies new settings. ForceCyclicCheck refuses to run
            // while this is null.
            downloadSettings = null;
        }

        /// <summary>
        /// Start a cyclic check for updates.
        /// </summary>
        /// <param name="notificationSettings">The method is called with the UpdateManagerSettings</param>
        /// <param name="downloadSettings">If set to null, no download is allowed</param>
        public static void StartCyclicCheckForUpdates(INotificationSettings notificationSettings, IDownloadSettings downloadSettings = null)
        {
            Log.Information(StringTable.LoadString40());

            if (notificationSettings == null)
            {
                throw new ArgumentNullException(StringTable.LoadString41());
            }

            // Each call subscribes SettingsChanged again and adds HandleCheckForUpdatesCycle to
            // the timer again. Calling this method twice makes every change and every tick run the
            // handlers twice.
            UpdateManager.notificationSettings = notificationSettings;
            // react to changes in the notification settings
            UpdateManager.notificationSettings.SettingsChanged += SettingsChanged;

            UpdateManager.downloadSettings = downloadSettings;

            // get the cycle time from the notification settings
            tCheckForUpdates.Interval = notificationSettings.SleepPeriod.TotalMilliseconds;
            // System.Timers.Timer raises Elapsed on a pool thread by default. Ticks can overlap a
            // running check; StartNewCheckForUpdates keeps two checks from running at the same
            // time.
            tCheckForUpdates.Elapsed += HandleCheckForUpdatesCycle;
            tCheckForUpdates.Start();

            Log.Information(StringTable.LoadString42() + (tCheckForUpdates.Interval / 1000.0).ToString());
        }

        /// <summary>
        /// Gets called when the settings have changed.
        /// Restarts the cycle time.
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private static void SettingsChanged(object sender, EventArgs e)
        {
            tCheckForUpdates.Stop();
            // Stop followed by Start restarts the countdown, so the next tick comes one full new
            // period after the change. Example: a SleepPeriod of 10 minutes gives an Interval of
            // 600000 ms and a logged cycle time of 600.
            tCheckForUpdates.Interval = notificationSettings.SleepPeriod.TotalMilliseconds;
            tCheckForUpdates.Start();

            Log.Information(StringTable.LoadString43() + (tCheckForUpdates.Interval / 1000.0).ToString());

            // The last-inform times are moved to now, so the new periods are counted from the
            // moment of the change rather than from older notifications.
            UpdateManagerPersistent.SetLastInfosToNowAndSave();
        }

        /// <summary>
        /// This method is used in tests to fire a timer event.
        /// The settings can be used to adjust the settings before.
        /// Call ForceCyclicCheck before to disable the time check.
        /// </summary>
        /// <param name="notificationSettings"></param>
        /// <param name="downloadSettings"></param>
        public static void FireCyclicCheckTimerElapsed(INotificationSettings notificationSettings, IDownloadSettings downloadSettings = null)
        {
            Log.Information(StringTable.LoadString44());

            // A null argument keeps the current settings, unlike StartCyclicCheckForUpdates, which
            // always replaces downloadSettings.
            if (notificationSettings != null)
            {
                UpdateManager.notificationSettings = notificationSettings;
            }
            if (downloadSettings != null)
            {
                UpdateManager.downloadSettings = downloadSettings;
            }
            HandleCheckForUpdatesCycle(null, null);
        }

        /// <summary>
        /// This method disable the time check for the next event.
        /// </summary>
        public static void ForceCyclicCheck()
        {
            Log.Information(StringTable.LoadString45());

            if (notificationSettings == null || downloadSettings == null)
            {
                Log.Error(StringTable.LoadString46());
                return;
            }

            // this will indicate that the time has not yet elapsed for the next check
            // thus the time check will be omitted and the next check will begin
            UpdateManagerPersistent.LastCheckForUpdatesStartTime = DateTime.MinValue;
            HandleCheckForUpdatesCycle(null, null);
        }

        /// <summary>
        /// This method contains all actions to be taken in a cycle
        /// after the cycle time has elapsed.
        /// First we check if we are connected to the internet.
        /// Then we evaluate the notification and download settings.
        /// If there are updates, the update history is updated.
        /// </summary>
        /// <param name="scr">Not used</param>
        /// <param name="e">Not used</param>
        private static void HandleCheckForUpdatesCycle(object scr, ElapsedEventArgs e)
        {
            // Runs on a timer thread or on the caller's thread, depending on who calls it. The scr
            // and e arguments may be null.
            InformOnUpdateKind InformOnKind = InformOnUpdateKind.DoNotInform;

            Log.Information(StringTable.LoadString47());

            DateTime newCheckForUpdatesStartTime = DateTime.Now;
            // Stays true unless a background check was started. In that case the statistic upload
            // moves to CompleteCyclicCheckForUpdates, after the check result is known.
            bool doCollectStatistic = true;

            // The mainWindow is needed to check if the user may use the connection to the internet.
            if (mainWindow != null && mainWindow.IsBackgroundCheckForUpdatesAllowed())
            {
                InformOnKind = CheckNotificationSettings();
                Log.Information(StringTable.LoadString48() + InformOnKind.ToString());

                // A check starts when some notification period has elapsed, or when the last start
                // is older than MaxTimeToNextCheckForUpdates. Example: last start at 08:00 with a
                // maximum of 24 hours forces a check at any time after 08:00 the next day.
                if (InformOnKind != InformOnUpdateKind.DoNotInform	// notification settings tell to check for updates, or
                    // "last check for update time" is outdated (the check didn't run for a too long time, because an other app including an older version of USM was started)
                    || UpdateManagerPersistent.LastCheckForUpdatesStartTime + notificationSettings.MaxTimeToNextCheckForUpdates < newCheckForUpdatesStartTime)
                {
                    if (UpdateManagerPersistent.LastCheckForUpdatesStartTime + notificationSettings.MaxTimeToNextCheckForUpdates < newCheckForUpdatesStartTime)
                    {
                        Log.Information(StringTable.LoadString49() + UpdateManagerPersistent.LastCheckForUpdatesStartTime.ToString(CultureInfo.InvariantCulture));
                    }
                    // Product descriptions are read again before every cyclic check, so
                    // configuration changes made since the last cycle are picked up.
                    UseConfiguredProducts();

                    // cycleStartTime becomes the value stored as the last-inform time and as the
                    // failure increase time in FinalizeCyclicCheckForUpdates.
                    cycleStartTime = DateTime.Now;
                    lock (isCheckForUpdatesOngoingLock)
                    {
                        if (UpdateManager.StartNewCheckForUpdates())
                        {
                            // Set only after RunWorkerAsync was called. The worker's completion
                            // handler reads it, so the completed check is treated as a cyclic one;
                            // it takes the same lock, so it cannot run before the flag is set.
                            flagCheckForUpdateAfterDownloads = true;
                            doCollectStatistic = false;
                            // called later, when the background worker has finished
                        }
                        else
                        {
                            Log.Error(StringTable.LoadString50());
                        }
                    }
                }
                else
                {
                    Log.Information(StringTable.LoadString51());
                    // downloadSettings can be null here
                    if (downloadSettings?.IsCheckedAutomaticDownload ?? false)
                    {
                        // mainWindow is known to be non-null here because of the outer condition.
                        // Downloads may still be started when no check runs.
                        mainWindow.StartAllImplicitAllowedDownloads();
                    }
                }
            }
            else
            {
                Log.Information(StringTable.LoadString52());
            }
            if (doCollectStatistic)     // obviously StartNewCheckForUpdates() was not called - uploading statistic would have been too early in former case
                UpdateManagerStatistic.UploadInternetConnectionStatisticIfNeeded();
        }

        /// <summary>
        /// Depending on the time between the last time of updates getting checked,
        /// we interpret the notification settings and determine if a talk with 
        /// the customer should be initiated.
        /// </summary>	
        private static InformOnUpdateKind CheckNotificationSettings()
        {
            // Each kind of notification is due when its last-inform time plus its period has been
            // reached. A period of zero or less turns that kind off. Example: last new-critical
            // info at 10:00 with a 2-hour period becomes due at 12:00 or later.
            DateTime now = DateTime.Now;
            DateTime thresholdTime;
            // InformOnUpdateKind is combined with |=, so several kinds can be due in one call.
            InformOnUpdateKind result = InformOnUpdateKind.DoNotInform;

            // first new critical updates
            if (notificationSettings.NewCriticalUpdatePeriod.Ticks > 0)
            {
                thresholdTime = UpdateManagerPersistent.LastInfoOnNewCriticalUpdates + notificationSettings.NewCriticalUpdatePeriod;
                Log.Information(StringTable.LoadString53() + thresholdTime.ToString(CultureInfo.InvariantCulture));

                if (now >= thresholdTime)
                {
                    result |= InformOnUpdateKind.InformOnNewCritical;
                }
            };

            if (notificationSettings.AvailableCriticalUpdatePeriod.Ticks > 0)
            {
                thresholdTime = UpdateManagerPersistent.LastInfoOnAvailableCriticalUpdates + notificationSettings.AvailableCriticalUpdatePeriod;
                Log.Information(StringTable.LoadString54() + thresholdTime.ToString(CultureInfo.InvariantCulture));

                if (now >= thresholdTime)
                {
                    result |= InformOnUpdateKind.InformOnAvailableCritical;
                }
            }

            if (notificationSettings.NewNormalUpdatePeriod.Ticks > 0)
            {
                thresholdTime = UpdateManagerPersistent.LastInfoOnNewNormalUpdates + notificationSettings.NewNormalUpdatePeriod;
                Log.Information(StringTable.LoadString55() + thresholdTime.ToString(CultureInfo.InvariantCulture));

                if (now >= thresholdTime)
                {
                    result |= InformOnUpdateKind.InformOnNewNormal;
                }
            }
            return result;
        }

        /// <summary>
        /// This method is called asynchronously, when the check for updates job in bgWorkerCheckForUpdates has finished.
        /// If the check for updates worked, implicitly allowed downloads are started.
        /// </summary>
        private static void CompleteCyclicCheckForUpdates()
        {
            Log.Information(StringTable.LoadString56() + LastCheckForUpdatesResult.ToString());

            // The cycle is finalized now, unless implicit downloads are still running. In that
            // case FinalizeCyclicCheckForUpdates is expected to be called once the downloads have
            // finished.
            bool flagIsRemove = true;
            if (LastCheckForUpdatesResult == CheckForUpdatesResult.Succeeded)
            {
                if (downloadSettings?.IsCheckedAutomaticDownload ?? false)
                {
                    // A true return means downloads were started and are still running.
                    if (mainWindow.StartAllImplicitAllowedDownloads())
                    {
                        flagIsRemove = false;      // downloads are still on going

                        SetIsWaitingForImplicitDownloadToFinishCyclicCheck(true);
                        Log.Information(StringTable.LoadString57());
                    }
                    else
                    {
                        Log.Information(StringTable.LoadString58());
                    }
                }
            }
            if (flagIsRemove)
            {
                FinalizeCyclicCheckForUpdates();
            }
            // Runs after every cyclic completion, whether the cycle is finalized now or later.
            UpdateManagerStatistic.IncreaseNumCyclicChecks(LastCheckForUpdatesResult == CheckForUpdatesResult.Succeeded);
            UpdateManagerStatistic.UploadInternetConnectionStatisticIfNeeded();
        }

        /// <summary>
        /// Gets whether an implicit download is being performed at the moment and
        /// this also has an influence on the finalization of the cyclic check for updates.
        /// </summary>
        public static bool IsWaitingForImplicitDownloadToFinishCyclicCheck
        {
            get { return isWaitingForImplicitDownloadToFinishCyclicCheck; }
        }

        private static void SetIsWaitingForImplicitDownloadToFinishCyclicCheck(bool value)
        {
            isWaitingForImplicitDownloadToFinishCyclicCheck = value;
        }

        /// <summary>
        /// This method may be called asynchronously, when the longest running check for updates job in bgWorkerCheckForUpdates has finished
        /// or after an implicit download process has finished.
        /// Updates the persistent last check times and invokes events. Should only be called if a cyclic check has been done before.
        /// </summary>
        public static void FinalizeCyclicCheckForUpdates()
        {
            Log.Information(StringTable.LoadString59() + LastCheckForUpdatesResult.ToString());
            Log.Information(StringTable.LoadString60() + IsWaitingForImplicitDownloadToFinishCyclicCheck.ToString());

            // The due kinds are evaluated again here, because time has passed since the cycle
            // started.
            InformOnUpdateKind InformOnKind = CheckNotificationSettings();
            Log.Information(StringTable.LoadString61() + InformOnKind.ToString());

            if (LastCheckForUpdatesResult == CheckForUpdatesResult.Succeeded)
            {
                if ((InformOnKind & InformOnUpdateKind.InformOnNewCritical) == InformOnUpdateKind.InformOnNewCritical)
                {
                    // cycleStartTime is stored rather than now. This way the next period is
                    // counted from the start of the check, not from the end of a possibly long
                    // download.
                    UpdateManagerPersistent.LastInfoOnNewCriticalUpdates = cycleStartTime;
                }
                if ((InformOnKind & InformOnUpdateKind.InformOnAvailableCritical) == InformOnUpdateKind.InformOnAvailableCritical)
                {
                    UpdateManagerPersistent.LastInfoOnAvailableCriticalUpdates = cycleStartTime;
                }
                if ((InformOnKind & InformOnUpdateKind.InformOnNewNormal) == InformOnUpdateKind.InformOnNewNormal)
                {
                    UpdateManagerPersistent.LastInfoOnNewNormalUpdates = cycleStartTime;
                }
                // Any successful check resets the run of failures.
                if (UpdateManagerPersistent.CheckForUpdatesFailedCounter > 0)
                {
                    UpdateManagerPersistent.CheckForUpdatesFailedCounter = 0;
                }
            }
            else if (InformOnKind != InformOnUpdateKind.DoNotInform)
            {
                // The counter rises at most once per 24 hours, so it counts failing days, not
                // failing cycles. Example: three failed cycles within one day add only 1.
                if (cycleStartTime - UpdateManagerPersistent.CheckForUpdatesFailedLastIncreased > new TimeSpan(24, 00, 0))
                {
                    UpdateManagerPersistent.CheckForUpdatesFailedCounter++;
                    UpdateManagerPersistent.CheckForUpdatesFailedLastIncreased = cycleStartTime;

                    // The counter is saved before the event is raised. The reset that follows the
                    // event is saved only by the Save further down.
                    UpdateManagerPersistent.Save();

                    // The counter goes back to 0 only when a handler was subscribed and actually
                    // informed. With no subscriber it keeps rising.
                    if (MustInformOnCheckForUpdatesFailed() && InformOnCheckForUpdatesFailed != null)
                    {
                        InformOnCheckForUpdatesFailed(null, null);
                        UpdateManagerPersistent.CheckForUpdatesFailedCounter = 0;
                    }
                }
            }
            else
            {
                Log.Debug(StringTable.LoadString62());
            }

            UpdateManagerPersistent.Save();

            if (LastCheckForUpdatesResult == CheckForUpdatesResult.Succeeded && UpdateManager.InformOnUpdate != null)
            {
                // Raised even when InformOnKind is DoNotInform. The handlers decide what to do
                // with the kind they receive.
                InformOnUpdate(null, (new InformOnUpdateEventArgs(InformOnKind)));
            }
            SetIsWaitingForImplicitDownloadToFinishCyclicCheck(false);
        }

        /// <summary>
        /// Determines if an informing about failed update checks is allowed by the user.
        /// </summary>
        public static bool MustInformOnCheckForUpdatesFailed()
        {
            bool result = false;

            if (notificationSettings.NewCriticalUpdatePeriod.TotalSeconds > 0 || notificationSettings.AvailableCriticalUpdatePeriod.TotalSeconds > 0 || notificationSettings.NewNormalUpdatePeriod.TotalSeconds > 0)
            {
                // Needs more than 5 counted failures, so the sixth failing day is the first that
                // can inform the user.
                if (UpdateManagerPersistent.CheckForUpdatesFailedCounter > 5)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets whether the cyclic timer is running.
        /// </summary>
        public static bool IsCyclicTimerActive
        {
            get { return tCheckForUpdates.Enabled; }
        }

        /// <summary>
        /// Gets the cycle time in seconds.
        /// </summary>
        public static double CycleTimeInSec
        {
            get { return tCheckForUpdates.Interval / 1000.0; }
        }

        /// <summary>
        /// Starts the cyclic timer if it is stopped, stops it otherwise.
        /// </summary>
        public static void ToggleCyclicTimer()
        {
            Log.Information(tCheckForUpdates.Enabled ? StringTable.LoadString64() : StringTable.LoadString63());
            // Toggles only the timer. A check that is already running goes on.
            tCheckForUpdates.Enabled = !tCheckForUpdates.Enabled;
        }

        /// <summary>
        /// Gets the updates available for the checked products.
        /// </summary>
        public static ReadOnlyCollection<ISesuUpdate> AvailableUpdates
        {
            get { return availableUpdates; }
            private set { availableUpdates = value; }
        }

        /// <summary>
        /// Gets the updates hidden by the user.
        /// </summary>
        public static ReadOnlyCollection<ISesuUpdate> HiddenUpdates
        {
            get { return hiddenUpdates; }
            private set { hiddenUpdates = value; }
        }

        /// <summary>
        /// Removes an update from the available updates.
        /// </summary>
        /// <param name="updateToRemove">Update to remove</param>
        public static void RemoveAvailableUpdate(ISesuUpdate updateToRemove)
        {
            if (updateToRemove == null)
            {
                throw new ArgumentNullException(StringTable.LoadString65());
            }

            // Every entry with the same Id is removed, not only the first one. An update that is
            // not present leaves the contents unchanged but still replaces the collection.
            List<ISesuUpdate> remainingUpdates = new List<ISesuUpdate>();
            foreach (ISesuUpdate availableUpdate in AvailableUpdates)
            {
                if (availableUpdate.Id != updateToRemove.Id)
                {
                    remainingUpdates.Add(availableUpdate);
                }
            }
            // HiddenUpdates and the persistent history are not changed here.
            AvailableUpdates = remainingUpdates.AsReadOnly();
        }

        /// <summary>
        /// Gets the server used to check for updates.
        /// </summary>
        public static NotificationServer Server
        {
            get { return NotificationServer.Production; }
        }

        /// <summary>
        /// Gets whether at least one available update is critical.
        /// </summary>
        public static bool HasCriticalUpdates
        {
            get
            {
                bool result = false;
                foreach (ISesuUpdate availableUpdate in AvailableUpdates)
                {
                    if (availableUpdate.Severity == SeverityType.Critical)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the first forced update of the collection, or null.
        /// </summary>
        public static ISesuUpdate GetForcedUpdateFromCollection(IEnumerable<ISesuUpdate> collection)
        {
            // Exceptions thrown while enumerating, including a null collection, are logged and
            // then give null. Callers cannot tell an error from "none found".
            ISesuUpdate result = null;
            try
            {
                foreach (ISesuUpdate update in collection)
                {
                    if (update.ForcedUpdate)
                    {
                        result = update;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.LoadString66());
            }
            return result;
        }

        /// <summary>
        /// Gets the first completely downloaded automatic update of the collection, or null.
        /// </summary>
        public static ISesuUpdate GetAutomaticUpdateFromCollection(IEnumerable<ISesuUpdate> collection)
        {
            ISesuUpdate result = null;
            try
            {
                foreach (ISesuUpdate update in collection)
                {
                    UpdateHistory updateHistory = UpdateManagerPersistent.GetHistoryById(update.Id);
                    // An update qualifies only if its history shows 100 percent downloaded and a
                    // recorded download path, and the update itself is marked automatic.
                    if (updateHistory != null && updateHistory.DownloadProgress == 100 && !string.IsNullOrEmpty(updateHistory.LastSuccessfulDownloadPath) && update.AutomaticUpdate)
                    {
                        result = update;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.LoadString66());
            }
            return result;
        }

        /// <summary>
        /// Sets the main window used to check permissions and the preferred culture.
        /// </summary>
        public static ISesuMainWindow MainWindow
        {
            set { mainWindow = value; }
        }

        /// <summary>
        /// Maps the preferred GUI language of the main window to a culture supported by the update server.
        /// English (United States) is the default.
        /// </summary>
        private static CultureInfo GetPreferredGuiCultureInfo()
        {
            // The switch maps neutral culture LCIDs to one specific culture each. Any LCID not
            // listed, including specific cultures, falls back to the default 1033.
            CultureInfo result = new CultureInfo(1033);
            if (mainWindow != null)
            {
                switch (mainWindow.GetPreferredGuiCulture().LCID)
                {
                    case 9:
                        result = new CultureInfo(1033);
                        break;
                    case 7:
                        result = new CultureInfo(1031);
                        break;
                    case 12:
                        result = new CultureInfo(1036);
                        break;
                    case 30724:
                        result = new CultureInfo(2052);
                        break;
                    case 16:
                        result = new CultureInfo(1040);
                        break;
                    case 10:
                        result = new CultureInfo(1034);
                        break;
                    case 22:
                        result = new CultureInfo(1046);
                        break;
                    case 17:
                        result = new CultureInfo(1041);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// This event is raised for each product whose updates are checked.
        /// </summary>
        public static event EventHandler<ProgressCheckForUpdatesEventArgs> ProgressCheckForUpdates;

        /// <summary>
        /// This event is raised when a check for updates starts or stops.
        /// </summary>
        public static event EventHandler<StartOrStopCheckForUpdatesEventArgs> StartOrStopCheckForUpdates;

        /// <summary>
        /// Gets the result of the last check for updates.
        /// </summary>
        public static CheckForUpdatesResult LastCheckForUpdatesResult
        {
            get { return lastCheckForUpdatesResult; }
            private set { lastCheckForUpdatesResult = value; }
        }

        /// <summary>
        /// Gets the end time of the last successful check for updates.
        /// </summary>
        public static DateTime LastSuccessfulCheckForUpdatesEndTime
        {
            get { return UpdateManagerPersistent.Instance.LastSuccessfulCheckForUpdatesEndTimePersistent; }
            private set
            {
                UpdateManagerPersistent.Instance.LastSuccessfulCheckForUpdatesEndTimePersistent = value;
                UpdateManagerPersistent.Save();
            }
        }

        /// <summary>
        /// Resets the end time of the last successful check for updates.
        /// </summary>
        public static void ResetLastSuccessfulCheckForUpdatesEndTime()
        {
            // Any fixed date far in the past works here. It makes the last successful check look
            // long overdue; the setter also saves the value.
            LastSuccessfulCheckForUpdatesEndTime = new DateTime(1957, 2, 23);
        }

        /// <summary>
        /// Gets whether a check for updates is running.
        /// </summary>
        public static bool IsCheckForUpdatesOngoing
        {
            get { return isCheckForUpdatesOngoing; }
        }

        /// <summary>
        /// Stores the proxy credential key for the current user if none is stored yet.
        /// </summary>
        private static void EnsureProxyCredentialKey()
        {
            // Writes only when no key is stored yet. Existing credentials are never overwritten.
            if (string.IsNullOrEmpty(ProxyCredentialHandler.ReadKey()))
            {
                string productKey = RegistryUtilities.ReadProductKeyFromRegistry(true);
                ProxyCredentialHandler.Save(WindowsIdentity.GetCurrent().Name, productKey);
            }
        }

        /// <summary>
        /// Starts a check for updates in the background, unless one is already running.
        /// </summary>
        /// <returns>true if a check for updates was started</returns>
        public static bool StartNewCheckForUpdates()
        {
            bool result = false;
            // The flag is tested and set under the same lock that the completion handler uses, so
            // two calls cannot both start the worker. Without this, RunWorkerAsync would throw on
            // a busy worker.
            lock (isCheckForUpdatesOngoingLock)
            {
                if (!isCheckForUpdatesOngoing)
                {
                    EnsureProxyCredentialKey();
                    isCheckForUpdatesOngoing = true;
                    if (StartOrStopCheckForUpdates != null)
                    {
                        Log.Information(StringTable.LoadString69() + StartOrStopCheckForUpdates.GetInvocationList().Length.ToString());
                        // Subscribers run inside the lock. A subscriber that blocks, or that calls
                        // StartNewCheckForUpdates again, holds up every other caller.
                        StartOrStopCheckForUpdates(null, new StartOrStopCheckForUpdatesEventArgs(true, false, LastCheckForUpdatesResult));
                    }
                    Log.Information(StringTable.LoadString70());
                    bgWorkerCheckForUpdates.RunWorkerAsync();
                    result = true;
                    // The start time is set only after the worker was launched, so a start that
                    // fails does not count as a check.
                    UpdateManagerPersistent.LastCheckForUpdatesStartTime = DateTime.Now;
                    UpdateManagerPersistent.Save();
                }
                else
                {
                    Log.Information(StringTable.LoadString71());
                }
            }
            return result;
        }

        #region bgWorkerCheckForUpdates

        /// <summary>
        /// Gets called, when the check for updates process in the background is completed.
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Its Error is an exception that DoWork did not catch</param>
        private static void bgWorkerCheckForUpdates_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The ongoing flag is cleared, the stop event is raised and the cyclic completion
            // runs, all in one critical section. A new check cannot start and clear fetchedUpdates
            // until the completion has read the result.
            lock (isCheckForUpdatesOngoingLock)
            {   // must be done synchronously, otherwise access to availableUpdates after this could be wrong
                isCheckForUpdatesOngoing = false;
                // An exception that DoWork did not catch itself ends the check as failed.
                if (e.Error != null)
                {
                    Log.Error(e.Error, StringTable.LoadString78());
                    LastCheckForUpdatesResult = CheckForUpdatesResult.UnexpectedError;
                    SetLastCheckForUpdatesError(StringTable.LoadString80() + e.Error.Message);
                }
                if (StartOrStopCheckForUpdates != null)
                {
                    Log.Information(StringTable.LoadString105() + StartOrStopCheckForUpdates.GetInvocationList().Length.ToString());
                    StartOrStopCheckForUpdates(null, new StartOrStopCheckForUpdatesEventArgs(false, true, LastCheckForUpdatesResult));
                }

                if (flagCheckForUpdateAfterDownloads)
                {
                    // The flag is cleared before completing, so a later manual check is not
                    // treated as cyclic.
                    flagCheckForUpdateAfterDownloads = false;
                    CompleteCyclicCheckForUpdates();
                }
            }
        }

        /// <summary>
        /// Gets called within the check for updates process in the background.
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private static void bgWorkerCheckForUpdates_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Information(StringTable.LoadString72());

            // Despite its name, this list holds only the products that pass the filter: managed,
            // with a version found in the registry.
            List<ProductDescription> checkedUnmanagedProducts = new List<ProductDescription>();
            // Check CheckedProducts validity: Remove unmanaged products and all products with version Not Found in Environment
            // The lock keeps AddProductToBeChecked from changing the live list while it is enumerated.
            lock (configuredProductsLock)
            {
                foreach (ProductDescription product in CheckedProducts)
                {
                    if (UpdateManagerPersistent.IsProductVersionUnmanaged(product))
                    {
                        Log.Information(StringTable.LoadString73(), product.DisplayName, product.Version);
                    }
                    else if (product.VersionNotFoundInRegistry)
                    {
                        Log.Information(StringTable.LoadString74(), product.DisplayName, product.Version);
                    }
                    else
                    {
                        checkedUnmanagedProducts.Add(product);
                    }
                }
            }

            try
            {
                int progress = 0;
                int numberOfCheckedProducts = checkedUnmanagedProducts.Count;

                // Both the clearing and the refill happen on the worker thread. Readers of
                // AvailableUpdates see no partial state: PrepareFetchedUpdatesForUse replaces the
                // collections afterwards.
                fetchedUpdates.Clear();

                // The result is assumed to be success first. CheckForUpdates overwrites it on a
                // failure and then stops the loop.
                LastCheckForUpdatesResult = CheckForUpdatesResult.Succeeded;
                Log.Information(StringTable.LoadString75() + SesuConnect.GetServerUrl(Server));

                foreach (ProductDescription checkedProduct in checkedUnmanagedProducts)
                {
                    Log.Information(StringTable.LoadString76(), checkedProduct.Code.ToString(StringTable.LoadString17()), checkedProduct.Version);
                    Log.Information(StringTable.LoadString77(), checkedProduct.DisplayName);

                    if (ProgressCheckForUpdates != null)
                    {
                        // progress is the zero-based index of the product being checked. With 3
                        // products, the events report 0/3, 1/3 and 2/3.
                        ProgressCheckForUpdates(null, new ProgressCheckForUpdatesEventArgs(progress++, numberOfCheckedProducts, checkedProduct.DisplayName, checkedProduct.Version));
                    }

                    // true iff cancelled
                    if (CheckForUpdates(checkedProduct))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.LoadString78());

                if (ex.Message.Contains(StringTable.LoadString79()))
                {
                    // Allow preparation of available update display even if below exception was trigerred (ISM will automatically disappear)
                    LastCheckForUpdatesResult = CheckForUpdatesResult.NoSuchCollectionFncError;
                }
                else
                {
                    LastCheckForUpdatesResult = CheckForUpdatesResult.UnexpectedError;
                }

                SetLastCheckForUpdatesError(StringTable.LoadString80() + ex.Message);
            }

            if (LastCheckForUpdatesResult == CheckForUpdatesResult.Succeeded)
            {
                // The histories are refreshed and the collections rebuilt only after success. A
                // failed check keeps the earlier AvailableUpdates and HiddenUpdates.
                UpdateManagerPersistent.RefreshUpdateHistories(fetchedUpdates);

                RegistryUtilities.WriteSettingToRegistry(StringTable.LoadString81(), StringTable.LoadString82(), Microsoft.Win32.RegistryHive.CurrentUser);

                PrepareFetchedUpdatesForUse();
                LastSuccessfulCheckForUpdatesEndTime = System.DateTime.Now;
            }

            Log.Information(StringTable.LoadString83());
        }

        /// <summary>
        /// Performs query of available updates for one product
        /// </summary>
        /// <param name="checkedProduct"></param>
        /// <returns>true iff cancelled</returns>
        private static bool CheckForUpdates(ProductDescription checkedProduct)
        {
            Exception exception = null;
            // normalValue is used to return the status of the cancellation flag for cancelled check
            bool normalValue = false;
            // Exceptions other than the three caught below pass up to DoWork, which records them
            // as a failure.
            exception = null;
            try
            {
                CultureInfo cultureInfo = GetPreferredGuiCultureInfo();

                sesuConnect.SesuProxyDescription = RegistryUtilities.GetProxyDescription();

                Collection<ISesuUpdate> collection = sesuConnect.GetUpdates(checkedProduct.Code, checkedProduct.Version, Server, cultureInfo);
                Log.Information(collection.Count.ToString(CultureInfo.InvariantCulture) + StringTable.LoadString84());
                foreach (ISesuUpdate refUpdate in collection)
                {
                    // A file from an earlier download whose length equals DownloadSize is taken as
                    // a finished download, and its path is recorded without downloading again. The
                    // contents are not compared, only the length.
                    string newFileToCheck = Path.Combine(Constants.SesuLocalAppDataDirectory, refUpdate.Id, Path.GetFileName(refUpdate.DownloadAddress));

                    if (File.Exists(newFileToCheck))
                    {
                        FileInfo file = new FileInfo(newFileToCheck);
                        Log.Information(StringTable.LoadString85(), file.FullName);
                        if (file.Length == refUpdate.DownloadSize)
                        {
                            Log.Information(StringTable.LoadString86(), file.Length, refUpdate.DownloadSize);

                            UpdateManagerPersistent.SetLastSuccessfulDownloadPath(refUpdate, newFileToCheck);
                        }
                    }

                    Log.Information(StringTable.LoadString87() + refUpdate.Id + StringTable.LoadString88() + refUpdate.Title);

                    MultiPlatformUpdate specificUpdate = refUpdate as MultiPlatformUpdate;
                    if (specificUpdate != null)
                    {
                        specificUpdate.ProductNameFromLuSettingsFile = checkedProduct.DisplayName;
                    }
                    fetchedUpdates.Add(refUpdate);
                };
            }
            catch (NoConnectionException ex)
            {
                Log.Error(ex, StringTable.LoadString89());

                LastCheckForUpdatesResult = CheckForUpdatesResult.NoConnection;
                SetLastCheckForUpdatesError(StringTable.LoadString90() + ex.Message);

                // The inner exception message is appended to the error text further down, after
                // the outer message that was just set.
                exception = ex.InnerException;
                normalValue = true;
            }
            catch (WrongServerUrlException ex)
            {
                Log.Error(ex, StringTable.LoadString91());

                LastCheckForUpdatesResult = CheckForUpdatesResult.WrongServerUrl;
                SetLastCheckForUpdatesError(StringTable.LoadString92() + ex.Message);

                exception = ex.InnerException;
                normalValue = true;
            }
            catch (UnknownSesuException ex)
            {
                Log.Error(ex, StringTable.LoadString93());

                LastCheckForUpdatesResult = CheckForUpdatesResult.UnexpectedError;
                SetLastCheckForUpdatesError(StringTable.LoadString94() + ex.Message);

                exception = ex.InnerException;
                normalValue = true;
            }
            if (exception != null)
            {
                SetLastCheckForUpdatesError(LastCheckForUpdatesError + StringTable.LoadString95() + exception.Message);
            }
            return normalValue;
        }

        public static void PrepareFetchedUpdatesForUse()
        {
            // Sorted newest first by AvailabilityDate. The passes below keep that order within
            // each severity.
            fetchedUpdates.Sort(delegate (ISesuUpdate first, ISesuUpdate second)
            {
                return -first.AvailabilityDate.CompareTo(second.AvailabilityDate);
            });
            List<ISesuUpdate> availableUpdatesList = new List<ISesuUpdate>();
            List<ISesuUpdate> hiddenUpdatesList = new List<ISesuUpdate>();
            // The first pass takes only critical updates and the second only the rest. Critical
            // updates therefore come first in both lists, each group newest first.
            foreach (ISesuUpdate fetchedUpdate in fetchedUpdates)
            {
                if (fetchedUpdate.Severity == SeverityType.Critical)
                {
                    if (UpdateManagerPersistent.IsHidden(fetchedUpdate))
                    {
                        DistributeUpdate(fetchedUpdate, hiddenUpdatesList);
                    }
                    else
                    {
                        DistributeUpdate(fetchedUpdate, availableUpdatesList);
                    }
                }
            }
            foreach (ISesuUpdate fetchedUpdate2 in fetchedUpdates)
            {
                if (fetchedUpdate2.Severity != SeverityType.Critical)
                {
                    if (UpdateManagerPersistent.IsHidden(fetchedUpdate2))
                    {
                        DistributeUpdate(fetchedUpdate2, hiddenUpdatesList);
                    }
                    else
                    {
                        DistributeUpdate(fetchedUpdate2, availableUpdatesList);
                    }
                }
            }

            // Set before the forced-update check below, because that check reads AvailableUpdates.
            AvailableUpdates = availableUpdatesList.AsReadOnly();
            // In the case where AvailableUpdates contains a FU, there is no need to display anything in ISM
            // Therefore, HiddenUpdates is emptied
            if (GetForcedUpdateFromCollection(AvailableUpdates) != null)
            {
                Log.Information(StringTable.LoadString96());
                // When a forced update is available, the hidden list is replaced by an empty one.
                HiddenUpdates = new ReadOnlyCollection<ISesuUpdate>(new List<ISesuUpdate>());
            }
            else
            {
                HiddenUpdates = hiddenUpdatesList.AsReadOnly();
            }

            Log.Information(StringTable.LoadString97());
            foreach (ISesuUpdate availableUpdate in AvailableUpdates)
            {
                LogUpdate(availableUpdate);
            }

            Log.Information(StringTable.LoadString98());
            foreach (ISesuUpdate hiddenUpdate in HiddenUpdates)
            {
                LogUpdate(hiddenUpdate);
            }
        }

        private static void LogUpdate(ISesuUpdate update)
        {
            Log.Information(StringTable.LoadString99(), update.Id, update.Severity, update.AvailabilityDate);
            Log.Information(StringTable.LoadString100() + update.Title);

            UpdateHistory updateHistory = UpdateManagerPersistent.GetUpdateHistory(update);
            if (updateHistory != null)
            {
                Log.Information(StringTable.LoadString101(), updateHistory.IsNew, updateHistory.IsCancelledOrPausedByUser, updateHistory.IsPaused);
                Log.Information(StringTable.LoadString102(), updateHistory.LastSuccessfulDownloadPath, updateHistory.BytesDownloaded);
                Log.Information(StringTable.LoadString103(), updateHistory.NumberImplicitDownloadErrors, updateHistory.NumberNotFetchedDuringChecks);
                Log.Information(StringTable.LoadString104(), updateHistory.FirstDetected, updateHistory.DownloadProgress);
            }
        }

        /// <summary>
        /// Adds the update only if no entry with the same Id is in the list yet, so the first,
        /// newest occurrence is kept. The search is linear.
        /// </summary>
        private static void DistributeUpdate(ISesuUpdate update, List<ISesuUpdate> updatesList)
        {
            bool doUpdateNotExistYet = true;

            foreach (ISesuUpdate updateListItem in updatesList)
            {
                if (updateListItem.Id == update.Id)
                {
                    doUpdateNotExistYet = false;
                    break;
                }
            }

            if (doUpdateNotExistYet)
            {
                updatesList.Add(update);
            }
        }
        #endregion

        #region Checked products

        /// <summary>
        /// Gets all currently checked products.
        /// </summary>
        public static System.Collections.ObjectModel.ReadOnlyCollection<ProductDescription> CheckedProducts
        {
            get
            {
                // Returns a read-only view of the live list, not a copy. Changes made later
                // through AddProductToBeChecked show up in views that were handed out earlier.
                ReadOnlyCollection<ProductDescription> result = new List<ProductDescription>().AsReadOnly();
                lock (configuredProductsLock)
                {
                    if (checkedProducts != null)
                    {
                        result = checkedProducts.AsReadOnly();
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the number of checked products.
        /// </summary>
        public static int NumberOfCheckedProducts
        {
            get
            {
                int result = 0;
                if (CheckedProducts != null)
                {
                    foreach (ProductDescription product in CheckedProducts)
                    {
                        // ignore product if installed version not fetchable from Registry
                        if (product.IsInvalid == false && product.VersionNotFoundInRegistry == false)
                        {
                            ++result;
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Gets the error that occurred during a check for updates.
        /// Default is string.Empty.
        /// </summary>
        public static string LastCheckForUpdatesError
        {
            get
            {
                return lastCheckForUpdatesError;
            }
        }

        private static void SetLastCheckForUpdatesError(string value)
        {
            // The registry setting is written on every error, before the message is stored.
            RegistryUtilities.WriteSettingToRegistry(StringTable.LoadString81(), StringTable.LoadString106(), Microsoft.Win32.RegistryHive.CurrentUser);

            lastCheckForUpdatesError = value;
        }

        /// <summary>
        /// This event is raised when the configured products have been read again.
        /// </summary>
        public static event EventHandler ConfiguredProductsUpdated;
        #endregion

        #region Public methods

        /// <summary>
        /// This method defines the watcher events used to refresh configured product automatically.
        /// </summary>
        public static void UseConfiguredProducts()
        {
            List<ProductDescription> configuredProducts;
            // This is mandatory to prevent watcher to detected and restart whereas it is already executed
            lock (watcherDirLock)
            {
                if (ConfigDirWatcher.IsInitialized == false)
                {
                    ConfigDirWatcher.Initialize();
                }

                configuredProducts = ConfigFilesReader.ReadAllProductDescriptions();
            }

            // Save checked products
            lock (configuredProductsLock)
            {
                // The list is replaced whole, never merged, so products added with
                // AddProductToBeChecked are dropped by the next cycle.
                checkedProducts = configuredProducts;
            }

            // Raised outside both locks, so handlers may read CheckedProducts without a deadlock.
            ConfiguredProductsUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// This method removes all products to check for updates.
        /// </summary>
        public static void CleanProductsToBeChecked()
        {
            lock (configuredProductsLock)
            {
                checkedProducts = new List<ProductDescription>();
            }
        }

        /// <summary>
        /// This method adds a new product to check for updates.
        /// </summary>
        /// <param name="description">Product to check</param>
        public static void AddProductToBeChecked(ProductDescription description)
        {
            // Manage exceptions
            if (description == null)
            {
                throw new ArgumentNullException(StringTable.LoadString107(), StringTable.LoadString108());
            }
            if (description.IsInvalid)
            {
                throw new ArgumentException(StringTable.LoadString109(), StringTable.LoadString107());
            }

            bool addProductToBeChecked = true;
            // Check if product isn't already declared
            if (CheckedProducts.Count > 0)
            {
                foreach (ProductDescription item in CheckedProducts)
                {
                    // Product is the same as declared one
                    if (item.Code.Equals(description.Code) && item.Version.Equals(description.Version, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        addProductToBeChecked = false;
                        break;
                    }
                }
            }
            // Add product
            if (addProductToBeChecked)
            {
                lock (configuredProductsLock)
                {
                    if (checkedProducts == null)
                    {
                        checkedProducts = new List<ProductDescription>();
                    }
                    checkedProducts.Add(description);
                }
            }
        }
        #endregion

        #region EndUpdateValidityCheck

        /// <summary>
        /// This event is raised when the validity check of an update has ended.
        /// </summary>
        public static event EventHandler<EndUpdateValidityCheckEventArgs> EndUpdateValidityCheck;

        /// <summary>
        /// Triggers check for update validity asynchronously
        /// </summary>
        /// <param name="updateToCheck"></param>
        public static void StartUpdateValidityCheck(ISesuUpdate updateToCheck)
        {
            Log.Information(StringTable.LoadString110());

            // RunWorkerAsync throws if an earlier validity check is still running, so callers must
            // wait for EndUpdateValidityCheck first.
            bgWorkerEndUpdateValidityCheck.RunWorkerAsync(updateToCheck);
        }

        private static void bgWorkerEndUpdateValidityCheck_DoWork(object sender, DoWorkEventArgs excp)
        {
            ISesuUpdate refData = excp.Argument as ISesuUpdate;
            if (refData == null)
            {
                // This exception is thrown on the worker thread with no completion handler
                // attached. EndUpdateValidityCheck is then never raised.
                throw new ArgumentException(StringTable.LoadString111());
            }

            List<ProductDescription> refProducts = ConfigFilesReader.ReadAllProductDescriptions();
            bool isStillValid = false;

            // if a product found, then check if the update is still valid
            foreach (ProductDescription refPrd in refProducts)
            {
                // ProductCode must be a GUID string, otherwise the Guid constructor throws on the
                // worker thread. The version compare here is exact and case-sensitive, unlike the
                // one in AddProductToBeChecked.
                if ((refPrd.Code.CompareTo(new Guid(refData.ProductCode)) == 0)
                    && refPrd.Version == refData.ProductVersion)
                {
                    isStillValid = true;
                    break;
                }
            }

            Log.Information(StringTable.LoadString112() + isStillValid.ToString() + StringTable.LoadString113() + refData.ProductCode + StringTable.LoadString114() + refData.ProductVersion);

            // if not found into product.xml, ExpertUpdate is not valid anymore
            if (isStillValid)
            {
                // Valid : We check if the update is still delivered for this ProductCode and ProductVersion
                isStillValid = false;
                try
                {
                    CultureInfo refCI = GetPreferredGuiCultureInfo();

                    sesuConnect.SesuProxyDescription = RegistryUtilities.GetProxyDescription();

                    foreach (ISesuUpdate refUpdate in sesuConnect.GetUpdates(new Guid(refData.ProductCode), refData.ProductVersion, Server, refCI))
                    {
                        if (refUpdate.Id == refData.Id)
                        {
                            isStillValid = true;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, StringTable.LoadString115(), refData.ProductCode);
                }
            }

            Log.Information(StringTable.LoadString116() + isStillValid.ToString() + StringTable.LoadString117() + refData.ProductCode + StringTable.LoadString114() + refData.ProductVersion);

            // Inform about the update validity
            if (EndUpdateValidityCheck != null)
            {
                // Raised on the worker thread. Handlers that touch the user interface must marshal
                // to the UI thread themselves.
                EndUpdateValidityCheck(null, new EndUpdateValidityCheckEventArgs(isStillValid));
            }
        }
        #endregion
    }
}
