using System;
using System.Xml.Serialization;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Saves information about the "history" of this update in regards to a particular machine. Is toggled, when the updates treatment by the user (downloading, hiding, installing etc.) takes place.
    /// </summary>
    public class UpdateHistory
    {
        /// <summary>
        /// Unique ID of the update - <see cref="UpdateProperty.Id"/>.
        /// </summary>
        [XmlAttribute]
        public string Id;

        /// <summary>
        /// Indicates, if this update is new. An update is new, if it is detected for the first time by the update server and locally by SWU.
        /// </summary>
        [XmlAttribute]
        public bool IsNew;

        /// <summary>
        /// Indicates, if this update is hidden by the user.
        /// </summary>
        [XmlAttribute]
        public bool IsHidden;

        /// <summary>
        /// Indicates, if the update download was paused.
        /// </summary>
        [XmlAttribute]
        public bool IsPaused;

        /// <summary>
        /// Indicates, if the update was cancelled or download is paused by user.
        /// </summary>
        [XmlAttribute]
        public bool IsCancelledOrPausedByUser;

        /// <summary>
        /// Tells, how often the update was not returned by SWU check for updates (e.g. because of download or server problems).
        /// </summary>
        [XmlAttribute]
        public int NumberNotFetchedDuringChecks;

        /// <summary>
        /// Number of implicit download errors of this update.
        /// </summary>
        [XmlAttribute]
        public int NumberImplicitDownloadErrors;

        /// <summary>
        /// Time, at which implicit download error level 1 was last reached.
        /// </summary>
        [XmlAttribute]
        public DateTime ImplicitDownloadErrorLevel1LastReached;

        /// <summary>
        /// Time, at which the update was detected the first time.
        /// </summary>
        [XmlAttribute]
        public DateTime FirstDetected;

        /// <summary>
        /// Download progress of the update (just needed for display purposes).
        /// </summary>
        [XmlAttribute]
        public int DownloadProgress;

        /// <summary>
        /// Number of bytes that have been already downloaded of the <see cref="UpdateProperty.FileSizeBytes"/>.
        /// </summary>
        [XmlAttribute]
        public long BytesDownloaded;

        /// <summary>
        ///     <para>
        ///         Path of the last successful download of the update to the local machine.
        ///     </para>
        /// </summary>
        [XmlElement]
        public string LastSuccessfulDownloadPath = string.Empty;
    }
}
