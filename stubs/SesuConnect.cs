// Stand-in for the maker's update-server client library (see README.md): not the real library.
// The update server is a catalog file (README.md shows its format) that SESU_SERVER_URL points at.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Asks the update server which updates a product version has.
    /// </summary>
    public class SesuConnect
    {
        /// <summary>
        /// Environment variable holding the URL of the update server's catalog.
        /// </summary>
        private const string ServerUrlVariable = "SESU_SERVER_URL";

        /// <summary>
        /// Proxy for the requests to the update server; null sends them directly.
        /// </summary>
        public IWebProxy SesuProxyDescription { get; set; }

        /// <summary>
        /// Version of this client library.
        /// </summary>
        public string Version
        {
            get { return typeof(SesuConnect).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// URL of the update server's catalog, taken from the environment variable SESU_SERVER_URL.
        /// </summary>
        public static string GetServerUrl(NotificationServer server)
        {
            return Environment.GetEnvironmentVariable(ServerUrlVariable);
        }

        /// <summary>
        /// Reads the catalog and returns one update for each entry of the product code and version.
        /// </summary>
        /// <exception cref="WrongServerUrlException">The server URL is not an absolute URL.</exception>
        /// <exception cref="NoConnectionException">The catalog cannot be fetched.</exception>
        /// <exception cref="UnknownSesuException">The catalog cannot be parsed.</exception>
        public Collection<ISesuUpdate> GetUpdates(Guid productCode, string productVersion, NotificationServer server, CultureInfo culture)
        {
            string url = GetServerUrl(server);
            Uri serverUri;
            try
            {
                serverUri = new Uri(url, UriKind.Absolute);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentNullException)
            {
                throw new WrongServerUrlException("Update server URL is not an absolute URL: " + url, ex);
            }

            string catalog;
            try
            {
                using (WebClient client = new WebClient())
                {
                    if (SesuProxyDescription != null)
                    {
                        client.Proxy = SesuProxyDescription;
                    }
                    client.Encoding = Encoding.UTF8;
                    catalog = client.DownloadString(serverUri);
                }
            }
            catch (WebException ex)
            {
                throw new NoConnectionException("Update server not reached: " + url, ex);
            }

            Collection<ISesuUpdate> updates = new Collection<ISesuUpdate>();
            try
            {
                foreach (XElement entry in XDocument.Parse(catalog).Root.Elements())
                {
                    if (new Guid((string)entry.Attribute("ProductCode")) == productCode
                        && (string)entry.Attribute("ProductVersion") == productVersion)
                    {
                        updates.Add(new MultiPlatformUpdate
                        {
                            Id = (string)entry.Attribute("Id"),
                            Title = (string)entry.Attribute("Title"),
                            DownloadAddress = (string)entry.Attribute("DownloadAddress") ?? string.Empty,
                            ProductCode = (string)entry.Attribute("ProductCode"),
                            ProductVersion = productVersion,
                            DownloadSize = (long?)entry.Attribute("DownloadSize") ?? 0,
                            Severity = ParseEnum<SeverityType>(entry, "Severity"),
                            AvailabilityDate = (DateTime?)entry.Attribute("AvailabilityDate") ?? DateTime.MinValue,
                            UpdateType = ParseEnum<UpdateType>(entry, "UpdateType"),
                            ForcedUpdate = (bool?)entry.Attribute("ForcedUpdate") ?? false,
                            AutomaticUpdate = (bool?)entry.Attribute("AutomaticUpdate") ?? false,
                        });
                    }
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                throw new UnknownSesuException("Update server answer cannot be read: " + ex.Message, ex);
            }
            return updates;
        }

        private static T ParseEnum<T>(XElement entry, string attributeName) where T : struct
        {
            string value = (string)entry.Attribute(attributeName);
            return value == null ? default(T) : (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
