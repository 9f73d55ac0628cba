/*
 * Checks the update manager's search for updates against a catalog file written by the shared test
 * base, covering which products are asked, how found updates are ordered, how hidden, forced and
 * automatic updates are told apart, and what a failed check leaves behind. Each test sets up
 * products and a catalog, asserts that RunCheck returns true, and only then reads the manager's
 * results. The results are static members of UpdateManager and UpdateManagerPersistent, so every
 * assertion reads state the check just wrote. The validity check runs on a worker and reports only
 * through its end event, so CheckValidity waits for that event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeMex.SesuBrick.DAD;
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
            // Traced: product "first" is configured at 1.0 and "second" at 2.0. So
            // "second-not-installed", which targets version 1.0 of "second", matches no installed
            // version and must not be listed.
            WriteCatalog(
                Entry("first-normal", first, "1.0", "Normal", "2026-01-01"),
                Entry("first-critical", first, "1.0", "Critical", "2025-01-01"),
                Entry("second-normal", second, "2.0", "Normal", "2026-06-01"),
                Entry("second-not-installed", second, "1.0", "Critical", "2026-06-01"));
            // Reads the description files just written to ConfigDir, so both products are asked.
            UpdateManager.UseConfiguredProducts();
            // Taken before the check so that the end time of a successful check can be compared
            // against it afterwards.
            DateTime start = DateTime.Now;

            Assert.True(RunCheck());

            Assert.Equal(CheckForUpdatesResult.Succeeded, UpdateManager.LastCheckForUpdatesResult);
            // Critical updates come first and each group is sorted newest first: "first-critical"
            // (2025-01-01, critical) leads, then "second-normal" (2026-06-01), then "first-normal"
            // (2026-01-01).
            Assert.Equal(new[] { "first-critical", "second-normal", "first-normal" }, UpdateManager.AvailableUpdates.Select(update => update.Id));
            Assert.Empty(UpdateManager.HiddenUpdates);
            Assert.True(UpdateManager.HasCriticalUpdates);
            // Every update found by a first check counts as new in the persistent state.
            Assert.True(UpdateManager.AvailableUpdates.All(UpdateManagerPersistent.IsNew));
            Assert.True(UpdateManager.LastSuccessfulCheckForUpdatesEndTime >= start);
        }

        /// <summary>
        /// Clears the hand-added list and adds one product at version 1.0, so only catalog entries
        /// for the returned code and 1.0 can match.
        /// </summary>
        private static Guid AddProduct()
        {
            Guid code = Guid.NewGuid();
            UpdateManager.CleanProductsToBeChecked();
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = code, Version = "1.0", DisplayName = "Product" });
            return code;
        }

        [Fact]
        public void FailedChecksReportTheirErrorAndKeepTheEarlierUpdates()
        {
            Guid code = AddProduct();
            WriteCatalog(Entry("kept", code, "1.0"));
            Assert.True(RunCheck());
            DateTime lastSuccess = UpdateManager.LastSuccessfulCheckForUpdatesEndTime;

            // The three setups run in this order: a file URL to a file that does not exist must
            // give NoConnection, a relative "catalog.xml" must give WrongServerUrl, and a
            // truncated XML document written over the catalog file must give UnexpectedError.
            var failures = new List<KeyValuePair<Action, CheckForUpdatesResult>>
            {
                new KeyValuePair<Action, CheckForUpdatesResult>(() => SetServerUrl(new Uri(Path.Combine(TempDir, "missing.xml")).AbsoluteUri), CheckForUpdatesResult.NoConnection),
                new KeyValuePair<Action, CheckForUpdatesResult>(() => SetServerUrl("catalog.xml"), CheckForUpdatesResult.WrongServerUrl),
                new KeyValuePair<Action, CheckForUpdatesResult>(() => File.WriteAllText(WriteCatalog(), "<Updates><Update"), CheckForUpdatesResult.UnexpectedError),
            };
            foreach (KeyValuePair<Action, CheckForUpdatesResult> failure in failures)
            {
                // Captured so each failure is required to replace the error text left by the
                // previous one.
                string previousError = UpdateManager.LastCheckForUpdatesError;
                failure.Key();
                Assert.True(RunCheck());
                Assert.Equal(failure.Value, UpdateManager.LastCheckForUpdatesResult);
                Assert.NotEqual(previousError, UpdateManager.LastCheckForUpdatesError);
                // A failed check must keep the list and the end time of the last successful check.
                Assert.Equal("kept", UpdateManager.AvailableUpdates.Single().Id);
                Assert.Equal(lastSuccess, UpdateManager.LastSuccessfulCheckForUpdatesEndTime);
            }
        }

        [Fact]
        public void UnmanagedProductsAndProductsWithoutVersionAreNotAskedAndASecondStartIsRefused()
        {
            // The unmanaged code is both added to the check list and recorded as an unmanaged
            // version, and that recording is what keeps it from being asked. notInRegistry points
            // its version at a registry value that does not exist.
            Guid unmanaged = Guid.NewGuid();
            Guid checkedCode = AddProduct();
            ProductDescription notInRegistry = new ProductDescription { Code = Guid.NewGuid(), Version = @"HKEY_LOCAL_MACHINE\" + TestKey + @"\Missing\Version" };
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = unmanaged, Version = "1.0" });
            UpdateManager.AddProductToBeChecked(notInRegistry);
            UpdateManagerPersistent.AddUnmanagedProductVersion(new ProductDescription { Code = unmanaged, Version = "1.0" });
            WriteCatalog(Entry("checked", checkedCode, "1.0"), Entry("unmanaged", unmanaged, "1.0"));
            var progress = new List<ProgressCheckForUpdatesEventArgs>();
            bool? secondStart = null;
            // The handler records each progress event and tries to start a second check while the
            // first is still running, which must return false.
            EventHandler<ProgressCheckForUpdatesEventArgs> handler = (sender, e) =>
            {
                progress.Add(e);
                secondStart = UpdateManager.StartNewCheckForUpdates();
            };
            UpdateManager.ProgressCheckForUpdates += handler;
            try
            {
                Assert.True(RunCheck());
            }
            finally
            {
                // ProgressCheckForUpdates is a static event, so the handler is removed even if the
                // check fails; otherwise it would stay attached during other tests.
                UpdateManager.ProgressCheckForUpdates -= handler;
            }

            // Only one product is asked, so exactly one event is expected: product number 0 of a
            // total of 1, at version "1.0".
            Assert.Equal(new[] { "0/1 1.0" }, progress.Select(e => e.CurrentProductNumber + "/" + e.TotalNumberOfProducts + " " + e.ProductVersion));
            Assert.False(secondStart);
            Assert.Equal("checked", UpdateManager.AvailableUpdates.Single().Id);
        }

        [Fact]
        public void HiddenUpdatesAreListedApartUnlessAForcedUpdateIsAvailable()
        {
            Guid code = AddProduct();
            // Kept as a string so the same critical entry can be written again into the second
            // catalog.
            string hidden = Entry("hidden", code, "1.0", "Critical");
            WriteCatalog(hidden, Entry("twice", code, "1.0", "Normal", "2026-02-01"), Entry("twice", code, "1.0", "Normal", "2026-03-01"));
            Assert.True(RunCheck());
            // The critical "hidden" entry sorts first, so First() is the update being hidden.
            UpdateManagerPersistent.SetHiddenState(UpdateManager.AvailableUpdates.First(), true);

            Assert.True(RunCheck());
            // Both "twice" entries share an id and collapse into one update carrying the later
            // date, 2026-03-01.
            Assert.Equal(new[] { "twice" }, UpdateManager.AvailableUpdates.Select(update => update.Id));
            Assert.Equal(new DateTime(2026, 3, 1), UpdateManager.AvailableUpdates[0].AvailabilityDate);
            Assert.Equal("hidden", UpdateManager.HiddenUpdates.Single().Id);
            // The only critical update is hidden, so it no longer counts as critical.
            Assert.False(UpdateManager.HasCriticalUpdates);

            WriteCatalog(hidden, Entry("forced", code, "1.0", "Normal", "2026-01-01", "ForcedUpdate=\"true\""));
            Assert.True(RunCheck());
            Assert.Equal("forced", UpdateManager.GetForcedUpdateFromCollection(UpdateManager.AvailableUpdates).Id);
            // With a forced update available, the hidden update is no longer listed apart.
            Assert.Empty(UpdateManager.HiddenUpdates);
        }

        /// <summary>
        /// Retries the start of the check until it stops throwing InvalidOperationException, then
        /// waits for the end event and returns its IsUpdateStillValid.
        /// </summary>
        private static bool CheckValidity(ISesuUpdate update)
        {
            bool? result = null;
            EventHandler<EndUpdateValidityCheckEventArgs> handler = (sender, e) => result = e.IsUpdateStillValid;
            UpdateManager.EndUpdateValidityCheck += handler;
            try
            {
                // The worker may still be finishing the previous check for a moment after its event.
                Assert.True(WaitFor(() =>
                {
                    try
                    {
                        UpdateManager.StartUpdateValidityCheck(update);
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }));
                // result stays null until the end event fires, which separates "not reported yet"
                // from a reported false.
                Assert.True(WaitFor(() => result.HasValue));
                return result.Value;
            }
            finally
            {
                UpdateManager.EndUpdateValidityCheck -= handler;
            }
        }

        [Fact]
        public void UpdateIsValidOnlyWhileConfiguredAndStillDelivered()
        {
            Guid code = Guid.NewGuid();
            // The description path is kept so the product's version can be changed later by
            // replacing its file.
            string description = WriteDescription(ConfigDir, code, "1.0");
            UpdateManager.CleanProductsToBeChecked();
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = code, Version = "1.0" });
            WriteCatalog(Entry("valid", code, "1.0"));
            Assert.True(RunCheck());
            ISesuUpdate update = UpdateManager.AvailableUpdates.Single();

            Assert.True(CheckValidity(update));

            WriteCatalog(Entry("other", code, "1.0"));
            // The catalog no longer delivers "valid", so the update is no longer valid.
            Assert.False(CheckValidity(update));

            WriteCatalog(Entry("valid", code, "1.0"));
            File.Delete(description);
            WriteDescription(ConfigDir, code, "1.1");
            WriteDescription(ConfigDir, Guid.NewGuid(), "1.0");
            // The catalog delivers "valid" again, but the product's description now says 1.1.
            // Another product at 1.0 does not make the update valid.
            Assert.False(CheckValidity(update));
        }

        [Fact]
        public void PickingUpdatesFromTheAvailableOnes()
        {
            Guid code = AddProduct();
            // All three entries are Normal, so the order is newest first: automatic (03-01),
            // forced (02-01), manual (01-01), which gives indexes 0 and 2 below.
            WriteCatalog(
                Entry("automatic", code, "1.0", "Normal", "2026-03-01", "AutomaticUpdate=\"true\""),
                Entry("forced", code, "1.0", "Normal", "2026-02-01", "ForcedUpdate=\"true\""),
                Entry("manual", code, "1.0", "Normal", "2026-01-01"));
            Assert.True(RunCheck());
            ISesuUpdate automatic = UpdateManager.AvailableUpdates[0];
            ISesuUpdate manual = UpdateManager.AvailableUpdates[2];

            Assert.Equal("forced", UpdateManager.GetForcedUpdateFromCollection(UpdateManager.AvailableUpdates).Id);
            Assert.Null(UpdateManager.GetForcedUpdateFromCollection(null));
            // No download is recorded yet, so no automatic update is returned.
            Assert.Null(UpdateManager.GetAutomaticUpdateFromCollection(UpdateManager.AvailableUpdates));
            // The third argument is progress: "manual" is fully downloaded but lacks the automatic
            // attribute, and "automatic" is only at 50, so neither is returned.
            UpdateManagerPersistent.SetDownloadProgress(manual, Path.Combine(TempDir, "manual.exe"), 100, 100, false);
            UpdateManagerPersistent.SetDownloadProgress(automatic, Path.Combine(TempDir, "automatic.exe"), 50, 50, false);
            Assert.Null(UpdateManager.GetAutomaticUpdateFromCollection(UpdateManager.AvailableUpdates));
            UpdateManagerPersistent.SetDownloadProgress(automatic, Path.Combine(TempDir, "automatic.exe"), 100, 100, false);
            // At 100 the same instance from the list is returned.
            Assert.Same(automatic, UpdateManager.GetAutomaticUpdateFromCollection(UpdateManager.AvailableUpdates));

            UpdateManager.RemoveAvailableUpdate(automatic);
            // Removal keeps the order of the remaining updates.
            Assert.Equal(new[] { "forced", "manual" }, UpdateManager.AvailableUpdates.Select(update => update.Id));
            Assert.Throws<ArgumentNullException>(() => UpdateManager.RemoveAvailableUpdate(null));
        }
    }
}
