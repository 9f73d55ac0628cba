/*
 * Exercises the persisted per-update histories through the static persistence class. NewUpdate
 * creates an update and registers its history with a one-element refresh. SaveAndLoad writes the
 * data, swaps in an empty instance and loads the file back, so the checks after it see only what
 * was stored. The tests cover the seen, hidden and unmanaged states, the rules and error levels
 * for implicit downloads, dropping histories that are no longer fetched, and deleting downloaded
 * files. The base class restores the data file and the static instance after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JaldeMex.SesuBrick.DAD;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class UpdateHistoryTests : LibraryTest
    {
        private static MultiPlatformUpdate NewUpdate(string id, UpdateType type = UpdateType.Patch, long size = 100)
        {
            MultiPlatformUpdate update = new MultiPlatformUpdate { Id = id, Title = id, UpdateType = type, DownloadSize = size };
            UpdateManagerPersistent.RefreshUpdateHistories(new List<ISesuUpdate> { update });
            return update;
        }

        private static void SaveAndLoad()
        {
            UpdateManagerPersistent.Save();
            UpdateManagerPersistent.Instance = NewPersistentData();
            UpdateManagerPersistent.Load();
        }

        [Fact]
        public void HistoryIsKeptAcrossSaveAndLoad()
        {
            MultiPlatformUpdate seen = NewUpdate("seen");
            MultiPlatformUpdate hidden = NewUpdate("hidden");
            string downloadPath = Path.Combine(TempDir, "seen.exe");
            // The version is later queried as "1.0A", so the final assertion shows that the
            // unmanaged match ignores the letter case of the version.
            ProductDescription unmanaged = new ProductDescription { Code = Guid.NewGuid(), Version = "1.0a" };
            UpdateManagerPersistent.SetToAlreadySeen(seen);
            UpdateManagerPersistent.SetHiddenState(hidden, true);
            // Equal progress and total values mark the download of seen as complete, as
            // IsFullyDownloaded confirms after reloading.
            UpdateManagerPersistent.SetDownloadProgress(seen, downloadPath, 100, 100, false);
            UpdateManagerPersistent.MarkDownloadAsCancelledOrPausedByUser(hidden);
            UpdateManagerPersistent.AddUnmanagedProductVersion(unmanaged);

            SaveAndLoad();

            Assert.False(UpdateManagerPersistent.IsNew(seen));
            // Hidden was never set to seen, so it stays new; hiding an update does not change its
            // new state.
            Assert.True(UpdateManagerPersistent.IsNew(hidden));
            Assert.True(UpdateManagerPersistent.IsHidden(hidden));
            Assert.Equal(downloadPath, UpdateManagerPersistent.GetLastSuccessfulDownloadPath(seen));
            Assert.True(UpdateManagerPersistent.IsFullyDownloaded(seen));
            Assert.False(UpdateManagerPersistent.IsFullyDownloaded(hidden));
            Assert.True(UpdateManagerPersistent.IsDownloadPausedOrCanceled(hidden));
            Assert.True(UpdateManagerPersistent.IsProductVersionUnmanaged(new ProductDescription { Code = unmanaged.Code, Version = "1.0A" }));
        }

        [Fact]
        public void SeenHiddenAndUnmanagedStatesChangeOneAndAll()
        {
            MultiPlatformUpdate first = NewUpdate("first");
            MultiPlatformUpdate second = NewUpdate("second");
            UpdateManagerPersistent.SetAllUpdatesToAlreadySeen();
            Assert.False(UpdateManagerPersistent.IsNew(first) || UpdateManagerPersistent.IsNew(second));
            UpdateManagerPersistent.SetAllUpdatesToNew();
            Assert.True(UpdateManagerPersistent.IsNew(first) && UpdateManagerPersistent.IsNew(second));

            UpdateManagerPersistent.SetHiddenState(first, true);
            UpdateManagerPersistent.SetHiddenState(second, true);
            UpdateManagerPersistent.SetHiddenState(first, false);
            Assert.False(UpdateManagerPersistent.IsHidden(first));
            Assert.True(UpdateManagerPersistent.IsHidden(second));
            UpdateManagerPersistent.UnHideAllUpdates();
            Assert.False(UpdateManagerPersistent.IsHidden(second));
            // A null update is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => UpdateManagerPersistent.SetHiddenState(null, true));

            ProductDescription unmanaged = new ProductDescription { Code = Guid.NewGuid(), Version = "1.0" };
            UpdateManagerPersistent.AddUnmanagedProductVersion(unmanaged);
            // Adding the same product version twice and then removing it leaves none: the first
            // Remove returns true and the second false.
            UpdateManagerPersistent.AddUnmanagedProductVersion(unmanaged);
            Assert.True(UpdateManagerPersistent.RemoveUnmanagedProductVersion(unmanaged));
            Assert.False(UpdateManagerPersistent.RemoveUnmanagedProductVersion(unmanaged));
            Assert.False(UpdateManagerPersistent.IsProductVersionUnmanaged(unmanaged));
        }

        [Fact]
        public void ImplicitDownloadIsBlockedByPauseErrorLevelsUndefinedTypeAndSize()
        {
            // Lowers the thresholds for this test. As the assertions trace it, the second error
            // reaches level 1, and after the level-1 time is moved back, the fourth error reaches
            // level 2.
            UpdateManagerPersistent.ReduceImplicitDownloadErrorLevelsForUnitTestsOnly();
            MultiPlatformUpdate update = NewUpdate("update");
            bool level1;
            bool level2;
            Assert.True(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));

            UpdateManagerPersistent.MarkDownloadAsCancelledOrPausedByUser(update);
            Assert.False(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));
            Assert.True(UpdateManagerPersistent.IsDownloadPausedOrCanceled(update));
            UpdateManagerPersistent.ClearDownloadAsCancelledOrPausedByUser(update);

            UpdateManagerPersistent.IncreaseImplicitDownloadErrors(update, out level1, out level2);
            Assert.False(level1);
            // The first error does not reach level 1, and the history's counter is 1.
            Assert.Equal(1, UpdateManagerPersistent.GetHistoryById(update.Id).NumberImplicitDownloadErrors);
            UpdateManagerPersistent.IncreaseImplicitDownloadErrors(update, out level1, out level2);
            // The second error reaches level 1, which blocks implicit download.
            Assert.True(level1);
            Assert.False(level2);
            Assert.False(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));
            UpdateManagerPersistent.MarkDownloadAsCancelledOrPausedByUser(update);
            // While the error level blocks the update, the user pause is not reported as paused or
            // cancelled.
            Assert.False(UpdateManagerPersistent.IsDownloadPausedOrCanceled(update));
            UpdateManagerPersistent.ClearDownloadAsCancelledOrPausedByUser(update);

            UpdateHistory history = UpdateManagerPersistent.GetUpdateHistory(update);
            // Moving the time at which level 1 was reached three minutes back lets implicit
            // downloads resume, so the reduced level-1 wait is shorter than that.
            history.ImplicitDownloadErrorLevel1LastReached = DateTime.Now.AddMinutes(-3);
            Assert.True(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));

            UpdateManagerPersistent.IncreaseImplicitDownloadErrors(update, out level1, out level2);
            UpdateManagerPersistent.IncreaseImplicitDownloadErrors(update, out level1, out level2);
            Assert.False(level1);
            // The third and fourth errors reach level 2, and level1 is reported false for that
            // call.
            Assert.True(level2);
            Assert.False(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));
            // Clearing all error counts and levels allows the implicit download again.
            UpdateManagerPersistent.ResetAllImplicitDownloadErrors();
            Assert.True(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));

            // An update with an undefined type is never allowed for implicit download, whatever
            // its other states.
            Assert.False(UpdateManagerPersistent.IsAllowedForImplicitDownload(NewUpdate("undefined", UpdateType.Undefined)));
            // With a limit of 100, a size of 100 is allowed and 101 is not, so the limit is
            // inclusive.
            UpdateManagerPersistent.GetMaxImplicitDownloadSizeCallback = () => 100;
            try
            {
                Assert.True(UpdateManagerPersistent.IsAllowedForImplicitDownload(update));
                Assert.False(UpdateManagerPersistent.IsAllowedForImplicitDownload(NewUpdate("large", UpdateType.Patch, 101)));
            }
            finally
            {
                // The callback is static, so it is set back in finally to keep it from reaching
                // later tests.
                UpdateManagerPersistent.GetMaxImplicitDownloadSizeCallback = null;
            }
        }

        [Fact]
        public void HistoriesGoAfterMoreThanTheAllowedMissesAndDownloadsAreDeleted()
        {
            MultiPlatformUpdate missed = NewUpdate("missed");
            MultiPlatformUpdate fetched = NewUpdate("fetched");
            List<ISesuUpdate> fetchedOnly = new List<ISesuUpdate> { fetched };
            // With a limit of 1 the history survives one missed check and is dropped at the
            // second.
            UpdateManagerPersistent.MaxNumberNotFetchedDuringChecks = 1;
            try
            {
                UpdateManagerPersistent.RefreshUpdateHistories(fetchedOnly);
                // Fetching missed here makes its misses start from zero again, which the next two
                // refreshes rely on.
                UpdateManagerPersistent.RefreshUpdateHistories(new List<ISesuUpdate> { missed, fetched });
                UpdateManagerPersistent.RefreshUpdateHistories(fetchedOnly);
                Assert.NotNull(UpdateManagerPersistent.GetUpdateHistory(missed));
                UpdateManagerPersistent.RefreshUpdateHistories(fetchedOnly);
                Assert.Null(UpdateManagerPersistent.GetUpdateHistory(missed));
                // Being fetched in every refresh keeps the miss counter of fetched at zero.
                Assert.Equal(0, UpdateManagerPersistent.GetUpdateHistory(fetched).NumberNotFetchedDuringChecks);
            }
            finally
            {
                // Set back in finally because the value is static and would otherwise carry into
                // later tests.
                UpdateManagerPersistent.MaxNumberNotFetchedDuringChecks = 20;
            }

            string downloadPath = Path.Combine(TempDir, "fetched.exe");
            File.WriteAllText(downloadPath, "package");
            UpdateManagerPersistent.SetLastSuccessfulDownloadPath(fetched, downloadPath);
            // Deletes the file at the stored path and clears the stored path to an empty string,
            // as the last two assertions show.
            UpdateManagerPersistent.DeleteDownloadedFiles();
            Assert.False(File.Exists(downloadPath));
            Assert.Equal(string.Empty, UpdateManagerPersistent.GetLastSuccessfulDownloadPath(fetched));
        }
    }
}
