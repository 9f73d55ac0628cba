/*
 * Checks the cyclic check: what one elapse of the timer does for a caller that both allows checks
 * and receives the result, when a check is due or forced, which notification kinds are reported,
 * how running implicit downloads delay the end, how failing days are counted, and how the timer
 * period follows the caller's settings. The constructor sets up one configured product with a
 * critical update, subscribes to both notification events and resets the statistics. Dispose
 * unsubscribes from the events. Cycles run asynchronously, so RunCycle waits until the total count
 * of cyclic checks rises.
 */
using System;
using System.IO;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class CyclicCheckTests : LibraryTest
    {
        /// <summary>
        /// The kinds expected when no notification has been given yet, so all three are due.
        /// </summary>
        private const InformOnUpdateKind AllKinds = InformOnUpdateKind.InformOnNewCritical | InformOnUpdateKind.InformOnAvailableCritical | InformOnUpdateKind.InformOnNewNormal;

        private readonly TestCaller caller = new TestCaller();
        /// <summary>
        /// Null means no information event arrived, as distinct from an event carrying DoNotInform.
        /// </summary>
        private InformOnUpdateKind? informedKind;
        private int failureInforms;

        public CyclicCheckTests()
        {
            Guid code = Guid.NewGuid();
            WriteDescription(ConfigDir, code, "1.0");
            WriteCatalog(Entry("update", code, "1.0", "Critical"));
            UpdateManager.MainWindow = caller;
            UpdateManager.InformOnUpdate += Informed;
            UpdateManager.InformOnCheckForUpdatesFailed += FailureInformed;
            UpdateManagerStatistic.ResetStatistics();
        }

        /// <summary>
        /// The events are static, so the handlers are removed before the base cleanup, so that
        /// later test instances do not receive them.
        /// </summary>
        public override void Dispose()
        {
            UpdateManager.InformOnUpdate -= Informed;
            UpdateManager.InformOnCheckForUpdatesFailed -= FailureInformed;
            base.Dispose();
        }

        private void Informed(object sender, InformOnUpdateEventArgs e)
        {
            informedKind = e.Kind;
        }

        private void FailureInformed(object sender, EventArgs e)
        {
            failureInforms++;
        }

        /// <summary>
        /// Starts a cycle and waits until it has counted its check.
        /// </summary>
        private static void RunCycle(Action start)
        {
            // Read before the start, so even a check that ends at once is seen as an increase.
            int checksBefore = UpdateManagerStatistic.GetNumCyclicChecksTotal();
            start();
            Assert.True(WaitFor(() => UpdateManagerStatistic.GetNumCyclicChecksTotal() > checksBefore));
        }

        [Fact]
        public void CycleWithDueNotificationsChecksAndInformsTheCaller()
        {
            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));

            // With fresh statistics and no earlier notifications, all three kinds are due.
            Assert.Equal(AllKinds, informedKind);
            Assert.Equal("update", Assert.Single(UpdateManager.AvailableUpdates).Id);
            Assert.Equal(0, caller.DownloadStarts);
            Assert.True(UpdateManagerPersistent.LastInfoOnNewCriticalUpdates > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void CycleChecksOnlyWhenAllowedAndDueOrForced()
        {
            // While the caller forbids checks, the elapse does nothing and the start time stays at
            // MinValue.
            caller.Allowed = false;
            UpdateManager.FireCyclicCheckTimerElapsed(caller, caller);
            Assert.Equal(DateTime.MinValue, UpdateManagerPersistent.LastCheckForUpdatesStartTime);

            caller.Allowed = true;
            caller.IsCheckedAutomaticDownload = true;
            // Notifications are marked as given now and the last check began an hour ago, so no
            // check is due. Even so, the automatic download is started once.
            UpdateManagerPersistent.SetLastInfosToNowAndSave();
            DateTime recentStart = DateTime.Now.AddHours(-1);
            UpdateManagerPersistent.LastCheckForUpdatesStartTime = recentStart;
            UpdateManager.FireCyclicCheckTimerElapsed(caller, caller);
            Assert.Equal(recentStart, UpdateManagerPersistent.LastCheckForUpdatesStartTime);
            Assert.Equal(1, caller.DownloadStarts);

            // Two days back the check is due and runs, but the recent notifications make the
            // reported kind DoNotInform.
            UpdateManagerPersistent.LastCheckForUpdatesStartTime = DateTime.Now.AddDays(-2);
            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));
            Assert.Equal(InformOnUpdateKind.DoNotInform, informedKind);
            DateTime cycleStart = UpdateManagerPersistent.LastCheckForUpdatesStartTime;
            Assert.True(cycleStart > DateTime.Now.AddMinutes(-1));

            informedKind = null;
            // A forced cycle runs even though a check has just been made.
            RunCycle(UpdateManager.ForceCyclicCheck);
            Assert.Equal(InformOnUpdateKind.DoNotInform, informedKind);
            Assert.True(UpdateManagerPersistent.LastCheckForUpdatesStartTime >= cycleStart);
        }

        [Fact]
        public void CycleWithRunningImplicitDownloadsEndsInFinalize()
        {
            caller.IsCheckedAutomaticDownload = true;
            caller.DownloadsStillRunning = true;

            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));
            Assert.Equal(1, caller.DownloadStarts);
            // While downloads are still running, the cycle waits and informs no one until
            // FinalizeCyclicCheckForUpdates ends the wait.
            Assert.True(UpdateManager.IsWaitingForImplicitDownloadToFinishCyclicCheck);
            Assert.Null(informedKind);

            UpdateManager.FinalizeCyclicCheckForUpdates();
            Assert.False(UpdateManager.IsWaitingForImplicitDownloadToFinishCyclicCheck);
            Assert.Equal(AllKinds, informedKind);
        }

        [Fact]
        public void FailingDaysAreCountedAndMoreThanFiveInformTheCaller()
        {
            SetServerUrl(new Uri(Path.Combine(TempDir, "missing.xml")).AbsoluteUri);
            UpdateManagerPersistent.CheckForUpdatesFailedCounter = 4;
            // Traced: the counter is at 4 and was last raised two days ago. The first failing
            // cycle raises it to 5. A second failure on the same day leaves it at 5 and informs no
            // one.
            UpdateManagerPersistent.CheckForUpdatesFailedLastIncreased = DateTime.Now.AddDays(-2);

            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));
            Assert.Equal(5, UpdateManagerPersistent.CheckForUpdatesFailedCounter);
            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));
            Assert.Equal(5, UpdateManagerPersistent.CheckForUpdatesFailedCounter);
            Assert.Equal(0, failureInforms);

            UpdateManagerPersistent.CheckForUpdatesFailedLastIncreased = DateTime.Now.AddDays(-2);
            // With the last rise moved back two days, the next failure informs the caller once and
            // resets the counter to 0. That makes three failed cyclic checks in all.
            RunCycle(() => UpdateManager.FireCyclicCheckTimerElapsed(caller, caller));
            Assert.Equal(1, failureInforms);
            Assert.Equal(0, UpdateManagerPersistent.CheckForUpdatesFailedCounter);
            Assert.Equal(3, UpdateManagerStatistic.GetNumCyclicChecksFailed());
            Assert.Null(informedKind);
        }

        [Fact]
        public void TimerRunsWithTheSleepPeriodAndRestartsOnChangedSettings()
        {
            Assert.Throws<ArgumentNullException>(() => UpdateManager.StartCyclicCheckForUpdates(null));
            UpdateManager.StartCyclicCheckForUpdates(caller, caller);
            Assert.True(UpdateManager.IsCyclicTimerActive);
            // The cycle time is 3600 s, one hour; after SleepPeriod becomes two hours,
            // ChangeSettings restarts the timer at 7200 s.
            Assert.Equal(3600, UpdateManager.CycleTimeInSec);

            DateTime beforeChange = DateTime.Now;
            caller.SleepPeriod = TimeSpan.FromHours(2);
            caller.ChangeSettings();
            Assert.Equal(7200, UpdateManager.CycleTimeInSec);
            // Changing the settings also sets the time of the last notice on new normal updates to
            // now.
            Assert.True(UpdateManagerPersistent.LastInfoOnNewNormalUpdates >= beforeChange);

            UpdateManager.ToggleCyclicTimer();
            Assert.False(UpdateManager.IsCyclicTimerActive);
            UpdateManager.ToggleCyclicTimer();
            Assert.True(UpdateManager.IsCyclicTimerActive);
        }
    }
}
