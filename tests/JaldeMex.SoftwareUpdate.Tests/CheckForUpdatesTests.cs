using System;
using System.Linq;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class CheckForUpdatesTests : LibraryTest
    {
        [Fact]
        public void CheckOfTwoConfiguredProductsListsTheirUpdatesCriticalFirstNewestFirst()
        {
            Guid first = Guid.NewGuid();
            Guid second = Guid.NewGuid();
            WriteDescription(ConfigDir, first, "1.0");
            WriteDescription(ConfigDir, second, "2.0");
            WriteCatalog(
                Entry("first-normal", first, "1.0", "Normal", "2026-01-01"),
                Entry("first-critical", first, "1.0", "Critical", "2025-01-01"),
                Entry("second-normal", second, "2.0", "Normal", "2026-06-01"),
                Entry("second-not-installed", second, "1.0", "Critical", "2026-06-01"));
            UpdateManager.UseConfiguredProducts();

            Assert.True(RunCheck());

            Assert.Equal(CheckForUpdatesResult.Succeeded, UpdateManager.LastCheckForUpdatesResult);
            Assert.Equal(new[] { "first-critical", "second-normal", "first-normal" }, UpdateManager.AvailableUpdates.Select(update => update.Id));
            Assert.Empty(UpdateManager.HiddenUpdates);
            Assert.True(UpdateManager.HasCriticalUpdates);
            Assert.True(UpdateManager.AvailableUpdates.All(UpdateManagerPersistent.IsNew));
        }
    }
}
