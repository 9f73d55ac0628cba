namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// The caller's download settings for the cyclic check for updates.
    /// </summary>
    public interface IDownloadSettings
    {
        /// <summary>
        /// Updates allowed for implicit download are downloaded automatically after a cyclic check.
        /// </summary>
        bool IsCheckedAutomaticDownload { get; }
    }
}
