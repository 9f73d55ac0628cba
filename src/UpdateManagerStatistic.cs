using System;
using System.Collections.Generic;

namespace JaldeMex.SoftwareUpdate {
    /// <summary>
    /// Provides static methods and properties to manage the statistic about the success of the eCatalog 
    /// UpdateManager internet checks during the last cycle (see UploadCycle).
    /// </summary>
    public static class UpdateManagerStatistic {

        /// <summary>
        /// The time period to collect internet connection statistics. 
        /// After a this time the statistics will be provided via StatisticReadyToUpload event.
        /// </summary>
        public static readonly TimeSpan UploadCycle = new TimeSpan(days: 30, 0, 0, 0);

        /// <summary>
        /// Returns the numbers of internet checks since last upload.
        /// Used for testing purpose.
        /// </summary>
        /// <returns>The numbers of internet checks since last upload.</returns>
        public static int GetNumCyclicChecksTotal() {
            return UpdateManagerPersistent.Instance.NumCyclicChecksTotal;
        }

        /// <summary>
        /// Return the numbers of failed internet checks since last upload.
        /// Used for testing purpose.
        /// </summary>
        /// <returns>The numbers of failed internet checks since last upload.</returns>
        public static int GetNumCyclicChecksFailed() {
            return UpdateManagerPersistent.Instance.NumCyclicChecksFailed;
        }

        /// <summary>
        /// Return the timestamp of the latest internet check statistics.
        /// If there are none, the minimum Date is returned.
        /// </summary>
        /// <returns>Return the timestamp of the latest internet check statistics.</returns>
        public static DateTime GetLastStatisticUpload() {
            return UpdateManagerPersistent.Instance.LastUploadInternetConnectionStatistic;
        }

        /// <summary>
        /// Increases the internet check statistics.
        /// Internal purpose only.
        /// </summary>
        /// <param name="lastCheckSucceeded">Return the successfulness of the last check.</param>
        public static void IncreaseNumCyclicChecks(bool lastCheckSucceeded) {
            UpdateManagerPersistent.Instance.NumCyclicChecksTotal++;
            if (!lastCheckSucceeded)
                UpdateManagerPersistent.Instance.NumCyclicChecksFailed++;
            // Persisted on every call so the counts survive a restart; a failed check is counted
            // in both the total and the failed count.
            UpdateManagerPersistent.Save();
        }

        public static event EventHandler<StatisticReadyToUploadEventArgs> StatisticReadyToUpload;

        /// <summary>
        /// Provides the statistic below the property StatisticReadyToUpload if the cycle UploadCycle elapsed.
        /// </summary>
        public static void UploadInternetConnectionStatisticIfNeeded() {
            DateTime lastUploadTime = UpdateManagerPersistent.Instance.LastUploadInternetConnectionStatistic;
            DateTime nowTime = DateTime.Now;
            
            // it is the first run
            if (lastUploadTime == DateTime.MinValue) {
                // The first run only starts the cycle; nothing is uploaded because no stored
                // timestamp exists yet.
                ResetStatistics();
            }
            else if (nowTime > (lastUploadTime + UploadCycle) && StatisticReadyToUpload!= null){

                // Reached only when at least one listener is subscribed; with none, the counts
                // keep growing past the cycle until someone subscribes.
                Serilog.Log.Information("GetInternetCheckStatistic: invokes callbacks: " + StatisticReadyToUpload.GetInvocationList().Length);

                int numChecksTotal = GetNumCyclicChecksTotal();
                int numChecksFailed = GetNumCyclicChecksFailed();
                // Listeners get the ids of the updates that the user hid.
                List<string> hiddenUpdateIds = UpdateManagerPersistent.GetHiddenUpdateIds();

                Serilog.Log.Information("GetInternetCheckStatistic: numChecks: {numChecksTotal} , numFailures:  {numChecksFailed}", numChecksTotal, numChecksFailed);

                // Sender is null because the event is static. If a handler throws, ResetStatistics
                // is skipped and the same counts are offered again on the next call.
                StatisticReadyToUpload(null, new StatisticReadyToUploadEventArgs(numChecksTotal, numChecksFailed, hiddenUpdateIds));
                // Resetting stamps the current time, so the next cycle starts now rather than at
                // the previous boundary; a late call shifts every later upload.
                ResetStatistics();
            }
            else {
                Serilog.Log.Debug("GetInternetCheckStatistic: Last statistic upload was too recent.");
            }
        }
        /// <summary>
        /// Clears both counters together with the timestamp so the counts always belong to the
        /// cycle started at that time.
        /// </summary>
        internal static void ResetStatistics() {
            UpdateManagerPersistent.Instance.LastUploadInternetConnectionStatistic = DateTime.Now;
            UpdateManagerPersistent.Instance.NumCyclicChecksTotal = 0;
            UpdateManagerPersistent.Instance.NumCyclicChecksFailed = 0;
            UpdateManagerPersistent.Save();
        }
        public static void SetBackLastStatisticUpload() {
            // The guard keeps the subtraction above DateTime.MinValue, which would otherwise
            // throw. Moving the timestamp back one cycle lets the next check upload at once. This
            // change is not saved here.
            if (UpdateManagerPersistent.Instance.LastUploadInternetConnectionStatistic > DateTime.MinValue + UploadCycle)
                UpdateManagerPersistent.Instance.LastUploadInternetConnectionStatistic -= UploadCycle;
        }

    }
}
