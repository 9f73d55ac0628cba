/*
 * Finds and reads the product description XML files that drive updates. SesuConfigDirectoryPath
 * gives the main directory under Common Files (x86). GetLegacyXmlConfigDirectory and
 * SetLegacyXmlConfigDirectory read and write a second directory in the 32-bit HKLM registry view,
 * and MustReadLegacyXmlConfigDirectory decides whether that directory is read at all.
 * ReadAllProductDescriptions lists matching files from the main directory and then from the legacy
 * one, and passes each path to the file-level GetProductDescription. That method scans the file
 * for application elements and hands each to the reader-level overload, which builds a
 * ProductDescription from its attributes. ConfigDirWatcher uses the same directory checks to
 * choose the folders it watches.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Serilog;

#endregion

namespace JaldeMex.SoftwareUpdate
{    
    public static class ConfigFilesReader
    {
        public static string SesuConfigDirectoryPath
        {
            // Computed on each access from the Common Files (x86) special folder and a fixed
            // folder name; nothing is cached.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), Constants.SES_SOFTWARE_UPDATE_CONFIG_FOLDER); }
        }

        /// <summary>
        ///     Reads all XMLs that are available in SWU's config folder
        ///     and in the legacy folder. The SesuConfig folder has precedence over legacy folder.
        ///     Returns one <see cref="ProductDescription" /> per XML file.
        /// </summary>
        /// <returns>set of <see cref="ProductDescription" /></returns>
        internal static List<ProductDescription> ReadAllProductDescriptions()
        {
            // Returned in every case, including after an exception; it may be empty but is never
            // null.
            List<ProductDescription> prodDescs = new List<ProductDescription>();
            try
            {
                // Files in SesuConfigDirectory

                string[] xmlFileFullPaths =
                    Directory.GetFiles(SesuConfigDirectoryPath, Constants.DESCRIPTION_FILES_SEARCH_PATTERN);

                // Files from the main directory are added without a duplicate check, so two main
                // files with the same code and version both appear.
                foreach (var xmlFileFullPath in xmlFileFullPaths)
                {
                    var productDescription = GetProductDescription(xmlFileFullPath);
                    if (null != productDescription)
                    {
                        prodDescs.Add(productDescription);
                    }
                }
                
                // Files in legacy directory 

                string legacyConfigDir = GetLegacyXmlConfigDirectory();

                // A null value (key missing or registry error) or an empty value (key present but
                // entry absent) gives false, so only the main directory is read.
                if (MustReadLegacyXmlConfigDirectory(legacyConfigDir))
                {
                    string[] xmlFileFullPathsLegacy = 
                        Directory.GetFiles(legacyConfigDir, Constants.DESCRIPTION_FILES_SEARCH_PATTERN);

                    // Read older description file location
                    foreach (var xmlFileFullPath in xmlFileFullPathsLegacy)
                    {
                        var productDescription = GetProductDescription(xmlFileFullPath);
                        if (null != productDescription)
                        {
                            bool isDuplicate = false;
                            foreach (ProductDescription currentProdDesc in prodDescs)
                            {
                                // The list is checked against everything collected so far, so main
                                // entries win over legacy ones and a second legacy duplicate is
                                // also dropped. Example: main holds code G with version "2.21.0";
                                // a legacy G "2.21.0" is skipped, a legacy G "2.22.0" is added.
                                if(currentProdDesc.Code.Equals(productDescription.Code) && currentProdDesc.Version.Equals(productDescription.Version, StringComparison.OrdinalIgnoreCase))
                                {
                                    isDuplicate = true;
                                    break;
                                }
                            }                            
                            if(!isDuplicate)
                            {
                                prodDescs.Add(productDescription);
                            }
                            else
                            {
                                Log.Warning("Description file in legacy SWU directory is ignored as duplicate (has same Guid and Version). (Code|Version)::({0}|{1})", productDescription.Code.ToString(Constants.GUID_FORMAT_STRING_SES_STANDARD).ToUpperInvariant(), productDescription.Version);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception stops reading; descriptions collected before it are still
                // returned.
                Log.Error(exception, "Error reading configuration directory.");
            }
            return prodDescs;
        }

        /// <summary>
        ///     Checks whether the legacy directory must be read. That is the case if it is set, differs from the
        ///     Software Update configuration directory and exists.
        /// </summary>
        /// <param name="legacyPath">Legacy configuration directory</param>
        /// <returns><c>true</c> if the legacy directory must be read</returns>
        public static bool MustReadLegacyXmlConfigDirectory(string legacyPath)
        {
            // Starts as false and becomes true only when all three conditions below hold.
            bool mustRead = false;

            // Read older description file location
            if ((!String.IsNullOrEmpty(legacyPath))
                && (String.Compare(Path.Combine(legacyPath, Constants.XML_CONFIG_FOLDER), Path.Combine(SesuConfigDirectoryPath, Constants.XML_CONFIG_FOLDER), StringComparison.OrdinalIgnoreCase) != 0)
                && (Directory.Exists(legacyPath)))
            {
                mustRead = true;
            }

            return mustRead;
        }

        public static string GetLegacyXmlConfigDirectory()
        {
            // Stays null when the key is missing or reading fails. Becomes an empty string when
            // the key exists without the entry, because that default is passed to GetValue.
            // MustReadLegacyXmlConfigDirectory treats both as "do not read".
            string value = null;
            try
            {
                // The 32-bit view is opened explicitly, so a 64-bit process reads the same
                // WOW6432Node location as a 32-bit one.
                using (RegistryKey baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // Opened read-only; a missing key yields null rather than an exception.
                    using (RegistryKey baseKey32subKey = baseKey32.OpenSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, false))
                    {                        
                        if (baseKey32subKey != null)
                        {                        
                            value = baseKey32subKey.GetValue(Constants.CONFIG_REG_ENTRY, string.Empty).ToString();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error reading XML config directory property from registry.");
            }
            return value;
        }

        public static void SetLegacyXmlConfigDirectory(string value)
        {
            // Unlike the getter, this method has no try/catch, so registry errors such as lacking
            // write access to HKLM reach the caller.
            using (RegistryKey baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey baseKey32subKey = baseKey32.OpenSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, true))
                {
                    if (baseKey32subKey != null)
                    {
                        // A non-null value is written. Null means the entry is removed, and only
                        // if it exists, since DeleteValue on a missing entry would throw.
                        if (value != null)
                        {
                            baseKey32subKey.SetValue(Constants.CONFIG_REG_ENTRY, value);
                        }
                        else if (baseKey32subKey.GetValue(Constants.CONFIG_REG_ENTRY) != null)
                        {
                            baseKey32subKey.DeleteValue(Constants.CONFIG_REG_ENTRY);
                        }
                        else
                        {
                            Log.Debug("Legacy XML config directory property in registry does not exist!");
                        }
                    }
                    else
                    {
                        if (value != null)
                        {
                            // The key is created only when it is missing and there is a value to
                            // store.
                            using (RegistryKey newSubKey = baseKey32.CreateSubKey(Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT, RegistryKeyPermissionCheck.ReadWriteSubTree))
                            {
                                if (newSubKey != null)
                                {
                                    newSubKey.SetValue(Constants.CONFIG_REG_ENTRY, value);
                                    newSubKey.Dispose();
                                }
                            }
                        }
                        else
                        {
                            Log.Debug("Attempted to delete a non-existent subkey " + Constants.SOFTWAREUPDATE_CONFIG_REG_ROOT);
                        }
                    }                    
                }
            }
        }

        /// <summary>
        ///     <para>
        ///         Reads one XML file. If there is something wrong with the XML file, no exception is
        ///         thrown. Instead, <c>null</c> is returned and an error is logged.
        ///     </para>
        ///     <para>
        ///         Example for <paramref
        ///             name="fullPathAndFileName" />:
        ///     </para>
        ///     <para>
        ///         <c>C:\Program Files (x86)\Common Files\descriptions\{C240292A-E8B2-466c-BDB1-C8BAEBE28B31}-2.21.0.xml</c>
        ///     </para>
        /// </summary>
        /// <param name="fullPathAndFileName">Full path and filename of XML to be read</param>
        /// <returns>
        ///     <see cref="ProductDescription" /> read from the XML
        /// </returns>
        private static ProductDescription GetProductDescription(string fullPathAndFileName)
        {
            Log.Information("Read description file: " + fullPathAndFileName);

            ProductDescription prod = null;

            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            // Avoid XXE attacks, XmlReader ignores DTDs found within .xml files
            xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            
            try
            {
                // A missing file makes Create throw, and malformed XML throws during Read; both
                // are caught below and give null.
                using (var reader = XmlReader.Create(fullPathAndFileName, xmlReaderSettings))
                {
                    // The result is taken from the last application element in the file; other
                    // elements, such as its children, leave prod as it is.
                    while (reader.Read())
                    {
                        if (XmlNodeType.Element == reader.NodeType && reader.Name.Equals(Constants.XML_APPLICATION, StringComparison.InvariantCultureIgnoreCase))
                        {
                            prod = GetProductDescription(reader);
                        }
                    }

                    if(null != prod)
                    {
                        Log.Information("Found product in description file: DisplayName:{0}, Version:{1}, ProductCode:{2}", prod.DisplayName, prod.Version, prod.Code.ToString(Constants.GUID_FORMAT_STRING_SES_STANDARD));
                        // The "found product" line is logged even for incomplete descriptions,
                        // which are then dropped so the caller never receives them.
                        if (prod.IsInvalid)
                        {
                            Log.Warning("Description file is incomplete, will be ignored: " + fullPathAndFileName);
                            prod = null;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error reading/parsing description file. Will be ignored.");
                // Example: a product code attribute that is not a GUID makes new Guid throw in the
                // reader overload. The exception lands here and the whole file is ignored.
                prod = null;
            }
            return prod;
        }

        /// <summary>
        /// For an element not named as the application element, this returns an empty description;
        /// the file reader passes it only application elements.
        /// </summary>
        private static ProductDescription GetProductDescription(XmlReader xmlReader)
        {
            // Fields with no matching attribute keep ProductDescription's default values.
            ProductDescription prodDesc = new ProductDescription();

            if (xmlReader.Name.Equals(Constants.XML_APPLICATION, StringComparison.InvariantCultureIgnoreCase))
            {
                // Get all attributes...

                while (xmlReader.MoveToNextAttribute())
                {
                    if (xmlReader.Name.Equals(Constants.XML_ATTRIBUTE_PRODUCTCODE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Attribute names are matched case-insensitively. Text that new Guid
                        // cannot parse throws here and aborts the file.
                        prodDesc.Code = new Guid(xmlReader.Value);
                    }
                    else if (xmlReader.Name.Equals(Constants.XML_ATTRIBUTE_VERSION, StringComparison.InvariantCultureIgnoreCase))
                    {
                        prodDesc.Version = xmlReader.Value;
                    }
                    else if (xmlReader.Name.Equals(Constants.XML_ATTRIBUTE_DISPLAY_NAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        prodDesc.DisplayName = xmlReader.Value;
                    }
                    else
                    {
                        Log.Debug("Ignored unused attribute={0}", xmlReader.Name);
                    }
                }

                // The version from the XML is passed to RegistryUtilities.ReadRegistryLikeOldSesu,
                // and a non-null result replaces it.
                string productVersionLegacy = RegistryUtilities.ReadRegistryLikeOldSesu(prodDesc.Version);
                if (productVersionLegacy != null)
                {
                    // The value logged here is still the XML version, before it is replaced on the
                    // next line.
                    Log.Information("Using product version number from registry, not use version from xml: " + prodDesc.Version);
                    // Use version read from Windows registry
                    prodDesc.Version = productVersionLegacy;
                }
            }
            return prodDesc;
        }
    }
}
