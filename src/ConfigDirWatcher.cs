/*
 * Watches the SWU config directory, and the legacy directory from the registry when it must be
 * read, and turns any file change there into a delayed re-run of
 * UpdateManager.UseConfiguredProducts. Initialize builds one FileSystemWatcher per directory and
 * routes change, create, delete and rename events to handlers that call StartWaiterThread.
 * StartWaiterThread starts at most one BackgroundWorker at a time, guarded by _waiterThreadStarted
 * under _waiterThreadLock. The worker sleeps one second, clears that flag, then triggers the
 * update, so a burst of events within that second yields a single update.
 * StopWatchingForUnitTestsOnly unhooks and disposes the watchers.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Serilog;

#endregion



namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    ///     Watches the directories of SWU's config XML files for changes.
    ///     If files are added, removed or changed, the update process is re-triggered.
    /// </summary>
    public static class ConfigDirWatcher
    {
        /// <summary>
        /// Set true at the start of Initialize, even if setting up the watchers then fails, and
        /// reset only by StopWatchingForUnitTestsOnly.
        /// </summary>
        private static bool _isInitialized;

        /// <summary>
        /// True from the moment a worker is started until that worker has finished its one-second
        /// sleep; while it is true, further change events start no new worker.
        /// </summary>
        private static bool _waiterThreadStarted;

        private static readonly object _waiterThreadLock = new object();

        /// <summary>
        /// Holds zero, one or two watchers: the SWU directory if it exists and the legacy directory
        /// if MustReadLegacyXmlConfigDirectory accepts it. Null before Initialize and after
        /// StopWatchingForUnitTestsOnly.
        /// </summary>
        private static List<FileSystemWatcher> _watchers;

        private static BackgroundWorker _watcherWaiter;

        public static bool IsInitialized => _isInitialized;

        private static void SetInitializedFlag(bool flag)
        {
            _isInitialized = flag;
        }

        public static bool WaiterThreadStarted => _waiterThreadStarted;

        private static void SetWaiterThreadStartedFlag(bool flag)
        {
            _waiterThreadStarted = flag;
        }

        // Main method of watching folder and waiting for changes
        public static void Initialize()
        {
            // Update the flag of initialization
            SetInitializedFlag(true);

            Log.Information("Try to initialize ConfigDirWatcher...");

            try
            {
                // A new list is created on each call and replaces any earlier one.
                _watchers = new List<FileSystemWatcher>();
              
                string SesuConfigDir = ConfigFilesReader.SesuConfigDirectoryPath;

                // A missing SWU directory is only logged; the legacy directory is still checked
                // below.
                if (Directory.Exists(SesuConfigDir))
                {
                    _watchers.Add(new FileSystemWatcher(SesuConfigDir));
                }
                else
                {
                    Log.Error("Target directory doesn't exist! " + SesuConfigDir);
                }

                string LegacyConfigDir = ConfigFilesReader.GetLegacyXmlConfigDirectory();
                // A null or empty registry value, a path matching the SWU directory, or a
                // directory that does not exist all give false here, so no second watcher is added
                // and one folder is not watched twice.
                if (ConfigFilesReader.MustReadLegacyXmlConfigDirectory(LegacyConfigDir))                
                {
                     _watchers.Add(new FileSystemWatcher(LegacyConfigDir)); 
                }       
                // Add event handlers
  
                foreach (var watcher in _watchers)
                {
                    // FileName covers creates, deletes and renames of files; LastWrite covers
                    // edits to a file's content.
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    watcher.Changed += FileSystemWatcherChanged;
                    watcher.Created += FileSystemWatcherChanged;
                    watcher.Deleted += FileSystemWatcherChanged;
                    watcher.Renamed += FileSystemWatcherRenamed;
                    watcher.Error += FileSystemWatcherError;

                    // Begin watching
                    watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception exception)
            {
                // Watchers set up before the exception stay in the list, and any already enabled
                // keep raising events.
                Log.Error(exception, "ConfigDirWatcher failed to intialized properly.");
            }            
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No need for disposing this object because of its limited scope only in this function.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This is clear, single branching is not excessively complex.")]
        public static void StopWatchingForUnitTestsOnly()
        {
            // When Initialize never ran or watching has already stopped, nothing happens and the
            // initialized flag is left as it is.
            if (_watchers != null)
            {
                foreach (var watcher in _watchers)
                {
                    // Events are switched off first, so no handler runs while the handlers are
                    // being removed and the watcher disposed.
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= FileSystemWatcherChanged;
                    watcher.Created -= FileSystemWatcherChanged;
                    watcher.Deleted -= FileSystemWatcherChanged;
                    watcher.Renamed -= FileSystemWatcherRenamed;
                    watcher.Error -= FileSystemWatcherError;
                    watcher.Dispose();
                }
                _watchers = null;

                SetInitializedFlag(false);
            }
        }

        private static void FileSystemWatcherChanged(object sender, FileSystemEventArgs e)
        {
            WatcherChangeTypes typeOfChange = e.ChangeType;
            Log.Information(string.Format("FileSystemWatcher detected: {0}: {1}", typeOfChange.ToString(), e.FullPath));

            StartWaiterThread();
        }

        private static void FileSystemWatcherRenamed(object sender, RenamedEventArgs e)
        {
            WatcherChangeTypes typeOfChange = e.ChangeType;
            // Placeholder {1} is the change type and {0} and {2} are the old and new paths, so a
            // line reads e.g. "Renamed: Rename from C:\a.xml to C:\b.xml".
            Log.Information(string.Format("FileSystemWatcher detected: {1}: Rename from {0} to {2}", e.OldFullPath, typeOfChange.ToString(), e.FullPath));

            StartWaiterThread();
        }

        private static void StartWaiterThread()
        {
            // The flag is read and set under a lock, so two events on different threads cannot
            // each start a worker.
            lock (_waiterThreadLock)
            {
                // Example: saving one file can raise several Changed events within a second; the
                // first starts the worker and the rest only log this line.
                if (WaiterThreadStarted)
                {
                    Log.Information("WaiterThread was already started.");
                }
                else
                {
                    SetWaiterThreadStartedFlag(true);

                    Log.Information("Start WaiterThread in order to read new config and update.");

                    // BackgroundWorker
                    _watcherWaiter = new BackgroundWorker();
                    _watcherWaiter.DoWork += WatcherWaiterDoWork;
                    // RunWorkerAsync runs WatcherWaiterDoWork on a thread-pool thread, so the
                    // watcher's event thread returns at once.
                    _watcherWaiter.RunWorkerAsync();
                }
            }
        }

        private static void WatcherWaiterDoWork(object sender, DoWorkEventArgs e)
        {
            // Events that arrive during this delay find the started flag set, so they all lead to
            // the single update this worker triggers.
            int waitTimeInMilliseconds = 1000;
            Log.Information("WaiterThread sleeps " + waitTimeInMilliseconds.ToString() + " ms.");
            // Wait some time before continuing
            Thread.Sleep(waitTimeInMilliseconds);

            // Stop the flag after the waiting, so that another folder change in the meantime does not start a new waiter thread
            SetWaiterThreadStartedFlag(false);

            // Because the flag was cleared before this point, events that arrive while
            // UseConfiguredProducts runs start a new worker and a further update.
            try
            {
                Log.Information("WaiterThread triggers update (if there are actually products configured).");

                // Restart update process because config directory has changed
                UpdateManager.UseConfiguredProducts();
            }
            catch (Exception ex)
            {
                // Exceptions from the update are logged and not rethrown, so the worker still ends
                // normally.
                Log.Error(ex, "Failed to trigger update by waiter thread.");                
            }
        }

        private static void FileSystemWatcherError(object sender, ErrorEventArgs e)
        {
            Log.Error("DirWatcher detected error.");

            // GetException may return null; then only the generic line above is logged.
            Exception exception = e.GetException();
            if (exception != null)
            {
                // The type is compared exactly, so a subclass of InternalBufferOverflowException
                // goes to the other branch. Events dropped by an overflow do not start the waiter
                // themselves.
                if (exception.GetType() == typeof(InternalBufferOverflowException))
                {
                    Log.Error(exception, "The file system watcher experienced an internal buffer overflow. This can cause events to be dropped.");
                }
                else
                {
                    Log.Error(exception, "Other unexpected watcher error.");
                }
            }
        }
    }
}
