/*
 * Implements the caller's window, notification and download settings with fields and properties
 * that tests set directly. StartAllImplicitAllowedDownloads counts its calls and returns
 * DownloadsStillRunning, and ChangeSettings raises SettingsChanged for subscribers.
 */
using System;
using System.Globalization;

namespace JaldeMex.SoftwareUpdate.Tests
{
    /// <summary>
    /// The caller's main window and settings, as a caller implements them.
    /// </summary>
    internal class TestCaller : ISesuMainWindow, INotificationSettings, IDownloadSettings
    {
        /// <summary>
        /// Returned by IsBackgroundCheckForUpdatesAllowed and true by default, so background checks
        /// are allowed unless a test clears it.
        /// </summary>
        public bool Allowed = true;
        public bool DownloadsStillRunning;
        public int DownloadStarts;

        public event EventHandler SettingsChanged;

        public TimeSpan SleepPeriod { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan MaxTimeToNextCheckForUpdates { get; set; } = TimeSpan.FromDays(1);
        public TimeSpan NewCriticalUpdatePeriod { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan AvailableCriticalUpdatePeriod { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan NewNormalUpdatePeriod { get; set; } = TimeSpan.FromHours(1);
        public bool IsCheckedAutomaticDownload { get; set; }

        public bool IsBackgroundCheckForUpdatesAllowed()
        {
            return Allowed;
        }

        public bool StartAllImplicitAllowedDownloads()
        {
            // Each call is counted so tests can assert how often downloads were started; the
            // result is false unless a test sets DownloadsStillRunning.
            DownloadStarts++;
            return DownloadsStillRunning;
        }

        public CultureInfo GetPreferredGuiCulture()
        {
            return CultureInfo.InvariantCulture;
        }

        public void ChangeSettings()
        {
            // The null-conditional call raises nothing and throws nothing when no handler is
            // subscribed.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
