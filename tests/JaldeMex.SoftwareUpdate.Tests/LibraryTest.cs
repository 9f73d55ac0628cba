/*
 * Gives each test class a base that snapshots the update library's shared state in its constructor
 * and puts it back in Dispose. The constructor saves the persisted data file's bytes, the
 * configuration folder's file list, the server-URL environment variable and the configuration
 * registry values of both hives. It then installs an empty persisted instance and deletes the data
 * file, so every test starts without history. Dispose stops the watcher and timer, resets the
 * static manager state, and restores or removes each saved item. The helpers write product
 * descriptions and a catalog file, and run a check synchronously by waiting for its start and stop
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeMex.SoftwareUpdate.Tests
{
    /// <summary>
    /// The library's state is static: each test starts from here and puts back the registry values, files,
    /// folders and static state that it changed.
    /// </summary>
    public abstract class LibraryTest : IDisposable
    {
        /// <summary>
        /// Dispose deletes this whole key only in a hive where it did not exist before the test;
        /// otherwise only TestKey below it is deleted.
        /// </summary>
        private const string VendorKey = @"SOFTWARE\JaldeMex";

        /// <summary>
        /// Key under which the tests write the values that an installation would write.
        /// </summary>
        protected const string TestKey = VendorKey + @"\SoftwareUpdateTests";
        /// <summary>
        /// SetServerUrl writes this variable, and Dispose puts back the value read at construction;
        /// a null value there removes the variable.
        /// </summary>
        private const string ServerUrlVariable = "SESU_SERVER_URL";

        /// <summary>
        /// Each test instance gets its own uniquely named folder under the system temp path, which
        /// Dispose deletes recursively.
        /// </summary>
        protected readonly string TempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sesu-test-" + Guid.NewGuid().ToString("N"))).FullName;
        protected readonly string ConfigDir = Path.GetFullPath(ConfigFilesReader.SesuConfigDirectoryPath);
        private readonly string dataFile = Path.Combine(UpdateManagerPersistent.XmlFileDirectory, UpdateManagerPersistent.CompressedFileName);
        private readonly byte[] savedData;
        /// <summary>
        /// Topmost folder on the data directory's path that does not exist yet, so Dispose can
        /// remove what the library created during the test; null when the directory already exists.
        /// </summary>
        private readonly string createdDataDir = FirstMissingFolder(UpdateManagerPersistent.XmlFileDirectory);
        private readonly string[] configFiles;
        private readonly string savedServerUrl = Environment.GetEnvironmentVariable(ServerUrlVariable);
        /// <summary>
        /// Per hive, a copy of the configuration key's values by name, or null when the key was
        /// absent.
        /// </summary>
        private readonly Dictionary<RegistryHive, Dictionary<string, object>> savedSettings = new Dictionary<RegistryHive, Dictionary<string, object>>();
        private readonly List<RegistryHive> vendorKeyMissing = new List<RegistryHive>();

        protected LibraryTest()
        {
            // Null records that no data file existed, which makes Dispose delete the file instead
            // of writing it back.
            savedData = File.Exists(dataFile) ? File.ReadAllBytes(dataFile) : null;
            // Null means the folder did not exist, and Dispose then deletes the whole folder.
            configFiles = Directory.Exists(ConfigDir) ? Directory.GetFiles(ConfigDir) : null;
            // The folder is created only after the snapshot above, so that snapshot reflects the
            // state before the test.
            Directory.CreateDirectory(ConfigDir);
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using (RegistryKey key = OpenBaseKey(hive).OpenSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT))
                {
                    // OpenSubKey gives null for a missing key, and the null-conditional call
                    // stores null for that hive instead of throwing.
                    savedSettings[hive] = key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
                }
                using (RegistryKey key = OpenBaseKey(hive).OpenSubKey(VendorKey))
                {
                    if (key == null)
                    {
                        vendorKeyMissing.Add(hive);
                    }
                }
            }
            // Swaps in a fresh instance built through the non-public constructor, and deletes the
            // file so that a Load during the test finds no earlier data.
            UpdateManagerPersistent.Instance = NewPersistentData();
            File.Delete(dataFile);
        }

        public virtual void Dispose()
        {
            ConfigDirWatcher.StopWatchingForUnitTestsOnly();
            UpdateManager.MainWindow = null;
            UpdateManager.ResetDownloadSettings();
            // ToggleCyclicTimer flips the timer's state, so it is called only when the timer is
            // running; an unconditional call would start it.
            if (UpdateManager.IsCyclicTimerActive)
            {
                UpdateManager.ToggleCyclicTimer();
            }
            UpdateManager.CleanProductsToBeChecked();
            Environment.SetEnvironmentVariable(ServerUrlVariable, savedServerUrl);
            foreach (KeyValuePair<RegistryHive, Dictionary<string, object>> saved in savedSettings)
            {
                using (RegistryKey baseKey = OpenBaseKey(saved.Key))
                {
                    // The false argument keeps DeleteSubKeyTree from throwing when the key is
                    // already gone.
                    baseKey.DeleteSubKeyTree(vendorKeyMissing.Contains(saved.Key) ? VendorKey : TestKey, false);
                    // The configuration key did not exist before the test, so it is removed with
                    // all its values and subkeys.
                    if (saved.Value == null)
                    {
                        baseKey.DeleteSubKeyTree(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, false);
                        continue;
                    }
                    using (RegistryKey key = baseKey.CreateSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT))
                    {
                        // Values added during the test are deleted first, then every saved value
                        // is written back, so the key ends with exactly the saved names.
                        foreach (string name in key.GetValueNames().Except(saved.Value.Keys))
                        {
                            key.DeleteValue(name);
                        }
                        foreach (KeyValuePair<string, object> value in saved.Value)
                        {
                            key.SetValue(value.Key, value.Value);
                        }
                    }
                }
            }
            if (configFiles != null)
            {
                // Only files added during the test are deleted; files that were there before and
                // any subfolders are left in place.
                Array.ForEach(Directory.GetFiles(ConfigDir).Except(configFiles).ToArray(), File.Delete);
            }
            else
            {
                Directory.Delete(ConfigDir, true);
            }
            Directory.Delete(TempDir, true);
            if (savedData != null)
            {
                File.WriteAllBytes(dataFile, savedData);
                // Reloads the static instance from the restored bytes, so the in-memory state
                // matches the file again.
                UpdateManagerPersistent.Load();
            }
            else
            {
                File.Delete(dataFile);
                UpdateManagerPersistent.Instance = NewPersistentData();
            }
            // The Exists check is needed because the library may never have created the missing
            // folder.
            if (createdDataDir != null && Directory.Exists(createdDataDir))
            {
                Directory.Delete(createdDataDir, true);
            }
        }

        /// <summary>
        /// Walks up the path while each folder is missing and keeps the last missing one. Example:
        /// for C:\a\b\c with only C:\a present, it checks c and b, stops at a, and returns C:\a\b.
        /// It returns null when the folder exists, and the loop also ends at a root, where
        /// GetDirectoryName gives null.
        /// </summary>
        private static string FirstMissingFolder(string folder)
        {
            string missing = null;
            for (; folder != null && !Directory.Exists(folder); folder = Path.GetDirectoryName(folder))
            {
                missing = folder;
            }
            return missing;
        }

        protected static UpdateManagerPersistent NewPersistentData()
        {
            // The true argument lets Activator use the type's non-public parameterless
            // constructor.
            return (UpdateManagerPersistent)Activator.CreateInstance(typeof(UpdateManagerPersistent), true);
        }

        protected static RegistryKey OpenBaseKey(RegistryHive hive)
        {
            // Uses the 32-bit registry view, so the same keys are read and written whether the
            // test process runs as 32 or 64 bit.
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        }

        /// <summary>
        /// Writes a description file as a product's installation does.
        /// </summary>
        protected static string WriteDescription(string folder, Guid code, string version, string displayName = "Product")
        {
            // The file name is the braced product code, a hyphen and the version, with each
            // backslash turned into an underscore because a backslash would act as a path
            // separator; "1.0\beta" becomes "{code}-1.0_beta.xml".
            string path = Path.Combine(folder, code.ToString("B") + "-" + version.Replace('\\', '_') + ".xml");
            File.WriteAllText(path, string.Format("<?xml version=\"1.0\"?>\n<Application ProductCode=\"{0}\" Version=\"{1}\" DisplayName=\"{2}\" />\n", code.ToString("B"), version, displayName));
            return path;
        }

        /// <summary>
        /// One catalog entry of the update-server stand-in.
        /// </summary>
        protected static string Entry(string id, Guid code, string version, string severity = "Normal", string date = "2026-01-01", string more = "")
        {
            // The more text goes in as written just before the closing of the element, so callers
            // can add extra attributes to an entry.
            return string.Format("<Update Id=\"{0}\" Title=\"Title {0}\" ProductCode=\"{1}\" ProductVersion=\"{2}\" Severity=\"{3}\" AvailabilityDate=\"{4}\" DownloadAddress=\"https://updates.invalid/{0}.exe\" DownloadSize=\"100\" UpdateType=\"Patch\" {5}/>", id, code.ToString("B"), version, severity, date, more);
        }

        /// <summary>
        /// Writes the catalog into the test's folder and points the update-server stand-in at it.
        /// </summary>
        protected string WriteCatalog(params string[] entries)
        {
            // Every call overwrites the same catalog.xml in the test's folder.
            string path = Path.Combine(TempDir, "catalog.xml");
            File.WriteAllText(path, "<Updates>" + string.Concat(entries) + "</Updates>");
            // AbsoluteUri turns the local path into a file: URI for the server URL.
            SetServerUrl(new Uri(path).AbsoluteUri);
            return path;
        }

        protected static void SetServerUrl(string url)
        {
            Environment.SetEnvironmentVariable(ServerUrlVariable, url);
        }

        /// <summary>
        /// Starts a check for updates and waits until it has reported its start and its stop.
        /// </summary>
        protected static bool RunCheck()
        {
            // Combined with |= so that a later event without WasStarted cannot clear a start that
            // was already seen.
            bool started = false;
            using (ManualResetEventSlim stopped = new ManualResetEventSlim())
            {
                EventHandler<StartOrStopCheckForUpdatesEventArgs> handler = (sender, e) =>
                {
                    started |= e.WasStarted;
                    if (e.WasStopped)
                    {
                        stopped.Set();
                    }
                };
                // The handler is attached before the check starts, so events raised at once are
                // not missed.
                UpdateManager.StartOrStopCheckForUpdates += handler;
                try
                {
                    // Short-circuits: there is no wait if the start call returns false, Wait gives
                    // false after 30 seconds without a stop, and the result is true only when both
                    // a start and a stop were reported.
                    return UpdateManager.StartNewCheckForUpdates() && stopped.Wait(TimeSpan.FromSeconds(30)) && started;
                }
                finally
                {
                    // Detached in finally, so after a timeout or exception no later event reaches
                    // the disposed wait handle.
                    UpdateManager.StartOrStopCheckForUpdates -= handler;
                }
            }
        }

        /// <summary>
        /// Waits until the condition holds, at most 10 seconds.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            // SpinUntil returns false when the condition still fails after 10 seconds.
            return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
        }
    }
}
