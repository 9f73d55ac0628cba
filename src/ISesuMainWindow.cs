using System.Globalization;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// The caller's main window, handed in through <see cref="UpdateManager.MainWindow"/>.
    /// </summary>
    public interface ISesuMainWindow
    {
        /// <summary>
        /// Tells whether the user allows a check for updates in the background (e.g. the internet connection may be used).
        /// </summary>
        bool IsBackgroundCheckForUpdatesAllowed();

        /// <summary>
        /// Starts the downloads of all updates allowed for implicit download.
        /// </summary>
        /// <returns><c>true</c> if downloads were started and are still running</returns>
        bool StartAllImplicitAllowedDownloads();

        /// <summary>
        /// The language the user prefers for the GUI.
        /// </summary>
        CultureInfo GetPreferredGuiCulture();
    }
}
