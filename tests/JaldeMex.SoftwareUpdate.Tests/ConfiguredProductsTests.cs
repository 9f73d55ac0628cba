/*
 * Checks how the update manager builds its list of products to ask. Products are read from
 * description files in the config folder and an optional legacy folder, and a version given as a
 * registry path is resolved. A watcher reads the folder again after changes, and products can also
 * be added by hand. Reading the files replaces the list and raises ConfiguredProductsUpdated once.
 * Hand-added products are kept until CleanProductsToBeChecked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace JaldeMex.SoftwareUpdate.Tests
{
    public class ConfiguredProductsTests : LibraryTest
    {
        /// <summary>
        /// Returns a fresh array on each call, so WaitFor sees the current list each time it polls.
        /// </summary>
        private static Guid[] CheckedCodes()
        {
            return UpdateManager.CheckedProducts.Select(product => product.Code).ToArray();
        }

        [Fact]
        public void UseConfiguredProductsReadsConfigAndLegacyFoldersAndDropsLegacyDuplicates()
        {
            string legacyDir = Directory.CreateDirectory(Path.Combine(TempDir, "legacy")).FullName;
            Guid configured = Guid.NewGuid();
            Guid legacyOnly = Guid.NewGuid();
            WriteDescription(ConfigDir, configured, "1.0", "Config");
            // Same code as the config-folder file. The config copy ("Config") must win and the
            // legacy copy be dropped.
            WriteDescription(legacyDir, configured, "1.0", "Legacy duplicate");
            WriteDescription(legacyDir, legacyOnly, "2.0", "Legacy");
            ConfigFilesReader.SetLegacyXmlConfigDirectory(legacyDir);
            int updatedEvents = 0;
            EventHandler handler = (sender, e) => updatedEvents++;
            UpdateManager.ConfiguredProductsUpdated += handler;
            try
            {
                UpdateManager.UseConfiguredProducts();
            }
            finally
            {
                UpdateManager.ConfiguredProductsUpdated -= handler;
            }

            // One read of both folders raises the update event exactly once.
            Assert.Equal(1, updatedEvents);
            Assert.Equal(new[] { "Config", "Legacy" }, UpdateManager.CheckedProducts.Select(product => product.DisplayName));
            Assert.Equal(2, UpdateManager.NumberOfCheckedProducts);
        }

        [Fact]
        public void IncompleteUnreadableAndRegistryVersionedDescriptionFiles()
        {
            Guid incomplete = Guid.NewGuid();
            Guid fromRegistry = Guid.NewGuid();
            Guid notInRegistry = Guid.NewGuid();
            Guid nested = Guid.NewGuid();
            // A child element inside Application must not stop the file from being read.
            File.WriteAllText(Path.Combine(ConfigDir, "nested.xml"), "<Application ProductCode=\"" + nested.ToString("B") + "\" Version=\"1.0\"><Note /></Application>");
            File.WriteAllText(Path.Combine(ConfigDir, "incomplete.xml"), "<Application ProductCode=\"" + incomplete.ToString("B") + "\" DisplayName=\"No version\" />");
            File.WriteAllText(Path.Combine(ConfigDir, "bad-code.xml"), "<Application ProductCode=\"not a guid\" Version=\"1.0\" />");
            // The files without a version, with a code that is not a GUID, or with broken XML must
            // be skipped without an exception.
            File.WriteAllText(Path.Combine(ConfigDir, "broken.xml"), "<Application ProductCode=");
            // Creates the registry value that the description for fromRegistry points to;
            // notInRegistry points to a value name that is not written.
            using (RegistryKey key = OpenBaseKey(RegistryHive.LocalMachine).CreateSubKey(TestKey + @"\Installed"))
            {
                key.SetValue("Version", "3.1.4");
            }
            WriteDescription(ConfigDir, fromRegistry, @"HKEY_LOCAL_MACHINE\" + TestKey + @"\Installed\Version");
            WriteDescription(ConfigDir, notInRegistry, @"HKEY_LOCAL_MACHINE\" + TestKey + @"\Installed\Missing");

            UpdateManager.UseConfiguredProducts();

            // Three products are listed, including the one whose registry value is missing.
            Assert.Equal(new[] { fromRegistry, notInRegistry, nested }.OrderBy(code => code), CheckedCodes().OrderBy(code => code));
            ProductDescription registryVersioned = UpdateManager.CheckedProducts.Single(product => product.Code == fromRegistry);
            Assert.Equal("3.1.4", registryVersioned.Version);
            Assert.False(registryVersioned.VersionNotFoundInRegistry);
            Assert.True(UpdateManager.CheckedProducts.Single(product => product.Code == notInRegistry).VersionNotFoundInRegistry);
            // The count is 2 while CheckedProducts holds 3, so the product flagged
            // VersionNotFoundInRegistry is listed but not counted.
            Assert.Equal(2, UpdateManager.NumberOfCheckedProducts);
        }

        [Fact]
        public void LegacyFolderSettingIsSetReadBackAndDeleted()
        {
            ConfigFilesReader.SetLegacyXmlConfigDirectory(TempDir);
            Assert.Equal(TempDir, ConfigFilesReader.GetLegacyXmlConfigDirectory());

            // Passing null clears the setting, after which reading it gives null or empty.
            ConfigFilesReader.SetLegacyXmlConfigDirectory(null);
            Assert.True(string.IsNullOrEmpty(ConfigFilesReader.GetLegacyXmlConfigDirectory()));
        }

        [Fact]
        public void LegacyFolderIsReadOnlyWhenSetOtherThanTheConfigFolderAndExisting()
        {
            // Only a folder that is set, exists and is not the config folder itself must be read.
            Assert.True(ConfigFilesReader.MustReadLegacyXmlConfigDirectory(TempDir));
            Assert.False(ConfigFilesReader.MustReadLegacyXmlConfigDirectory(null));
            Assert.False(ConfigFilesReader.MustReadLegacyXmlConfigDirectory(string.Empty));
            Assert.False(ConfigFilesReader.MustReadLegacyXmlConfigDirectory(ConfigFilesReader.SesuConfigDirectoryPath));
            Assert.False(ConfigFilesReader.MustReadLegacyXmlConfigDirectory(Path.Combine(TempDir, "missing")));
        }

        [Fact]
        public void WatcherReadsProductsAgainAfterAChangeUntilStopped()
        {
            Guid added = Guid.NewGuid();
            // Reading the configured products starts the folder watcher.
            UpdateManager.UseConfiguredProducts();
            Assert.True(ConfigDirWatcher.IsInitialized);

            string path = WriteDescription(ConfigDir, added, "1.0");
            // The watcher reacts asynchronously, so the test polls until the new code appears and
            // later until it disappears.
            Assert.True(WaitFor(() => CheckedCodes().Contains(added)));
            File.Delete(path);
            Assert.True(WaitFor(() => !CheckedCodes().Contains(added)));

            ConfigDirWatcher.StopWatchingForUnitTestsOnly();
            Assert.False(ConfigDirWatcher.IsInitialized);
            using (ManualResetEventSlim updated = new ManualResetEventSlim())
            {
                EventHandler handler = (sender, e) => updated.Set();
                UpdateManager.ConfiguredProductsUpdated += handler;
                try
                {
                    WriteDescription(ConfigDir, added, "1.0");
                    // After the watcher is stopped, a new file must raise no update event within
                    // 2.5 seconds.
                    Assert.False(updated.Wait(TimeSpan.FromSeconds(2.5)));
                }
                finally
                {
                    UpdateManager.ConfiguredProductsUpdated -= handler;
                }
            }
        }

        [Fact]
        public void ProductsAddedByHandAreKeptOncePerCodeAndVersionUntilCleaned()
        {
            Guid code = Guid.NewGuid();
            UpdateManager.CleanProductsToBeChecked();
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = code, Version = "1.0a" });
            // Versions are compared case-insensitively, so "1.0A" is refused as a duplicate of
            // "1.0a", the first entry is kept, and "2.0" is added.
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = code, Version = "1.0A" });
            UpdateManager.AddProductToBeChecked(new ProductDescription { Code = code, Version = "2.0" });
            Assert.Equal(new[] { "1.0a", "2.0" }, UpdateManager.CheckedProducts.Select(product => product.Version));

            UpdateManager.CleanProductsToBeChecked();
            Assert.Empty(UpdateManager.CheckedProducts);
        }

        [Fact]
        public void NullAndInvalidProductsAreRefused()
        {
            UpdateManager.CleanProductsToBeChecked();
            Assert.Throws<ArgumentNullException>(() => UpdateManager.AddProductToBeChecked(null));
            // A missing version, or a code left at its default, is refused with ArgumentException,
            // and nothing is added.
            Assert.Throws<ArgumentException>(() => UpdateManager.AddProductToBeChecked(new ProductDescription { Code = Guid.NewGuid() }));
            Assert.Throws<ArgumentException>(() => UpdateManager.AddProductToBeChecked(new ProductDescription { Version = "1.0" }));
            Assert.Empty(UpdateManager.CheckedProducts);
        }
    }
}
