using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// The caller's notification settings for the cyclic check for updates. A period of zero turns its kind of
    /// notification off.
    /// </summary>
    public interface INotificationSettings
    {
        /// <summary>
        /// Raised when the settings have changed.
        /// </summary>
        event EventHandler SettingsChanged;

        /// <summary>
        /// Cycle time of the timer.
        /// </summary>
        TimeSpan SleepPeriod { get; }

        /// <summary>
        /// Longest time since the start of the last check after which a check runs anyway.
        /// </summary>
        TimeSpan MaxTimeToNextCheckForUpdates { get; }

        TimeSpan NewCriticalUpdatePeriod { get; }

        TimeSpan AvailableCriticalUpdatePeriod { get; }

        TimeSpan NewNormalUpdatePeriod { get; }
    }
}
