using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// A product whose updates are checked, as read from its description file.
    /// </summary>
    public class ProductDescription
    {
        public Guid Code { get; set; }

        public string Version { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Incomplete description: no product code or no version.
        /// </summary>
        public bool IsInvalid
        {
            get { return Code == Guid.Empty || string.IsNullOrEmpty(Version); }
        }

        /// <summary>
        /// The version still names a registry value (see <see cref="RegistryUtilities.ReadRegistryLikeOldSesu"/>)
        /// that could not be read, so the installed version is unknown.
        /// </summary>
        public bool VersionNotFoundInRegistry
        {
            get { return RegistryUtilities.NamesRegistryValue(Version); }
        }
    }
}
