// Stand-in for the maker's update-server client library (see README.md): not the real library.
using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// One update that the update server delivers for a product version.
    /// </summary>
    public interface ISesuUpdate
    {
        string Id { get; }

        string Title { get; }

        string DownloadAddress { get; }

        /// <summary>
        /// Product code as a Guid string.
        /// </summary>
        string ProductCode { get; }

        string ProductVersion { get; }

        long DownloadSize { get; }

        SeverityType Severity { get; }

        DateTime AvailabilityDate { get; }

        UpdateType UpdateType { get; }

        bool ForcedUpdate { get; }

        bool AutomaticUpdate { get; }

        bool IsDownloadBusy { get; }
    }
}
