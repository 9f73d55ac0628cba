/*
 * Registers one hidden and one shown update and counts two cyclic checks, one of them failed. It
 * then checks that the statistic is offered only after the last upload time is set back, with both
 * counts and only the hidden update's id. It also checks that offering the statistic resets both
 * counters and starts a new cycle.
 */
using System;
using System.Collections.Generic;
using JaldeMex.SesuBrick.DAD;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class StatisticTests : LibraryTest
    {
        [Fact]
        public void StatisticIsOfferedOnceTheUploadCyclePassedAndStartsANewCycle()
        {
            MultiPlatformUpdate hidden = new MultiPlatformUpdate { Id = "hidden" };
            UpdateManagerPersistent.RefreshUpdateHistories(new List<ISesuUpdate> { hidden, new MultiPlatformUpdate { Id = "shown" } });
            UpdateManagerPersistent.SetHiddenState(hidden, true);
            // With no earlier upload this first call only records a cycle start, which the next
            // assertion requires to be set.
            UpdateManagerStatistic.UploadInternetConnectionStatisticIfNeeded();
            DateTime cycleStart = UpdateManagerStatistic.GetLastStatisticUpload();
            Assert.NotEqual(DateTime.MinValue, cycleStart);
            UpdateManagerStatistic.IncreaseNumCyclicChecks(true);
            UpdateManagerStatistic.IncreaseNumCyclicChecks(false);

            StatisticReadyToUploadEventArgs offered = null;
            EventHandler<StatisticReadyToUploadEventArgs> handler = (sender, e) => offered = e;
            UpdateManagerStatistic.StatisticReadyToUpload += handler;
            try
            {
                // Still inside the same cycle, so no statistic is offered yet.
                UpdateManagerStatistic.UploadInternetConnectionStatisticIfNeeded();
                Assert.Null(offered);

                // Moves the last upload time back so the cycle counts as passed.
                UpdateManagerStatistic.SetBackLastStatisticUpload();
                UpdateManagerStatistic.UploadInternetConnectionStatisticIfNeeded();
            }
            finally
            {
                UpdateManagerStatistic.StatisticReadyToUpload -= handler;
            }

            Assert.Equal(2, offered.NumCyclicChecksTotal);
            Assert.Equal(1, offered.NumCyclicChecksFailed);
            Assert.Equal(new[] { "hidden" }, offered.HiddenUpdateIds);
            Assert.Equal(0, UpdateManagerStatistic.GetNumCyclicChecksTotal());
            Assert.Equal(0, UpdateManagerStatistic.GetNumCyclicChecksFailed());
            // Compared with >= because the new cycle start is taken after the first one.
            Assert.True(UpdateManagerStatistic.GetLastStatisticUpload() >= cycleStart);
        }
    }
}
