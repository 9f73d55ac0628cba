// Stand-in for the maker's update-server client library (see README.md): not the real library.
using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// The update that <see cref="SesuConnect.GetUpdates"/> returns for each matching catalog entry.
    /// </summary>
    public class MultiPlatformUpdate : ISesuUpdate
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string DownloadAddress { get; set; }

        public string ProductCode { get; set; }

        public string ProductVersion { get; set; }

        public long DownloadSize { get; set; }

        public SeverityType Severity { get; set; }

        public DateTime AvailabilityDate { get; set; }

        public UpdateType UpdateType { get; set; }

        public bool ForcedUpdate { get; set; }

        public bool AutomaticUpdate { get; set; }

        public bool IsDownloadBusy { get; set; }

        /// <summary>
        /// Display name of the product whose check delivered this update.
        /// </summary>
        public string ProductNameFromLuSettingsFile { get; set; }
    }
}
