using System;
using System.IO;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Names of the folders, files, XML nodes and registry entries that SWU uses.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Folder under Common Files (x86) that holds the product description files.
        /// </summary>
        public const string SES_SOFTWARE_UPDATE_CONFIG_FOLDER = "descriptions";

        /// <summary>
        /// Sub-folder name appended to both folders when the legacy folder is compared with the config folder.
        /// </summary>
        public const string XML_CONFIG_FOLDER = "xml";

        public const string DESCRIPTION_FILES_SEARCH_PATTERN = "*.xml";

        /// <summary>
        /// Product codes are written with braces, e.g. {C240292A-E8B2-466C-BDB1-C8BAEBE28B31}.
        /// </summary>
        public const string GUID_FORMAT_STRING_SES_STANDARD = "B";

        /// <summary>
        /// The element of a description file and its attributes.
        /// </summary>
        public const string XML_APPLICATION = "Application";
        public const string XML_ATTRIBUTE_PRODUCTCODE = "ProductCode";
        public const string XML_ATTRIBUTE_VERSION = "Version";
        public const string XML_ATTRIBUTE_DISPLAY_NAME = "DisplayName";

        /// <summary>
        /// Registry key of SWU's settings (LocalMachine, 32-bit view; CurrentUser for per-user values).
        /// </summary>
        public const string SOFTWAREUPDATE_CONFIG_REG_ROOT = @"SOFTWARE\JaldeMex\SoftwareUpdate";

        /// <summary>
        /// Registry value naming the legacy folder of description files.
        /// </summary>
        public const string CONFIG_REG_ENTRY = "LegacyXmlConfigDirectory";

        /// <summary>
        /// Registry value that receives the header of a package prepared for a forced update.
        /// </summary>
        public const string SOFTWAREUPDATE_MEF_FANTOM_INSTALLATIONPACKAGE_REG_ENTRY = "InstallationPackageHeader";

        /// <summary>
        /// Appended to the path of a downloaded package for its encrypted copy.
        /// </summary>
        public const string SOFTWARE_UPDATE_AUTO_UPDATE_ENCRYPTED_FILE_RIGHTS_POSTFIX = ".encrypted";

        /// <summary>
        /// SWU's folder under the local application data folder: persistent data and downloads.
        /// </summary>
        public static string SesuLocalAppDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeMex", "SoftwareUpdate"); }
        }
    }
}
