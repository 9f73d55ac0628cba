/*
 * Carries one progress step of the update check to event subscribers: the position of the product
 * being checked, the total number of products, and that product's display name and version. All
 * four values are set once through private setters in the constructor and cannot change
 * afterwards. None is validated, so whether counting starts at zero or one, and whether current
 * stays at or below total, depends on the code that raises the event.
 */
using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Custom <see cref="EventArgs"/> that accompanies the event <see cref="UpdateManager.ProgressCheckForUpdates"/>. Contains information about the check for update progress.
    /// </summary>
    public class ProgressCheckForUpdatesEventArgs : EventArgs
    {
        private int _currentProductNumber;

        private int _totalNumberOfProducts;

        private string _productDisplayName;

        private string _productVersion;

        public ProgressCheckForUpdatesEventArgs(
            int currentProductNumber,
            int totalNumberOfProducts,
            string productDisplayName,
            string productVersion
            )
        {
            SetCurrentProductNumber(currentProductNumber);
            SetTotalNumberOfProducts(totalNumberOfProducts);
            SetProductDisplayName(productDisplayName);
            // Null display names or versions are stored unchanged.
            SetProductVersion(productVersion);
        }

        public int CurrentProductNumber
        {
            get { return _currentProductNumber; }
        }

        private void SetCurrentProductNumber(int currentProductNumber)
        {
            _currentProductNumber = currentProductNumber;
        }

        public int TotalNumberOfProducts
        {
            get { return _totalNumberOfProducts; }
        }

        private void SetTotalNumberOfProducts(int totalNumberOfProducts)
        {
            _totalNumberOfProducts = totalNumberOfProducts;
        }

        public string ProductDisplayName
        {
            get { return _productDisplayName; }
        }

        private void SetProductDisplayName(string productDisplayName)
        {
            _productDisplayName = productDisplayName;
        }

        public string ProductVersion
        {
            get { return _productVersion; }
        }

        private void SetProductVersion(string productVersion)
        {
            _productVersion = productVersion;
        }
    }
}
