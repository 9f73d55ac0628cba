/*
 * Runs one check for updates from the console. It sets a warning-level console logger and hands
 * UpdateManager a main window that allows background checks and starts no downloads. It then
 * prints the configured products, starts a check and blocks until the check reports that it
 * stopped. Finally it prints the result, any error, and the available and hidden updates. The
 * window is assigned before the products are read and the check is started, and the stop handler
 * is attached before the start.
 */
using System;
using System.Globalization;
using System.Threading;
using JaldeMex.SesuBrick.DAD;
using Serilog;

namespace JaldeMex.SoftwareUpdate.Example
{
    /// <summary>
    /// The caller's main window: allows the check and starts no downloads.
    /// </summary>
    internal class ExampleMainWindow : ISesuMainWindow
    {
        public bool IsBackgroundCheckForUpdatesAllowed()
        {
            return true;
        }

        public bool StartAllImplicitAllowedDownloads()
        {
            return false;
        }

        public CultureInfo GetPreferredGuiCulture()
        {
            return CultureInfo.CurrentUICulture;
        }
    }

    /// <summary>
    /// Reads the description files of the config folder (./descriptions here), checks their products for updates
    /// at the update server that SESU_SERVER_URL names and prints the result.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Only Warning, Error and Fatal events reach the console; Information and Debug events
            // are dropped.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Warning().WriteTo.Console().CreateLogger();

            UpdateManager.MainWindow = new ExampleMainWindow();
            UpdateManager.UseConfiguredProducts();
            Console.WriteLine("Checked products: " + UpdateManager.NumberOfCheckedProducts);
            foreach (ProductDescription product in UpdateManager.CheckedProducts)
            {
                // Format B writes the code in braces, e.g. {C240292A-E8B2-466C-BDB1-C8BAEBE28B31}.
                Console.WriteLine("  {0} {1} {2}", product.Code.ToString("B"), product.Version, product.DisplayName);
            }

            using (ManualResetEventSlim stopped = new ManualResetEventSlim())
            {
                UpdateManager.StartOrStopCheckForUpdates += (sender, e) =>
                {
                    // Notifications of a start arrive with WasStopped false and are ignored, so
                    // only the stop releases the wait below.
                    if (e.WasStopped)
                    {
                        stopped.Set();
                    }
                };
                UpdateManager.StartNewCheckForUpdates();
                // Waits without a timeout until the handler above sets the event.
                stopped.Wait();
            }

            Console.WriteLine("Result: " + UpdateManager.LastCheckForUpdatesResult);
            if (!string.IsNullOrEmpty(UpdateManager.LastCheckForUpdatesError))
            {
                Console.WriteLine("Error: " + UpdateManager.LastCheckForUpdatesError);
            }
            foreach (ISesuUpdate update in UpdateManager.AvailableUpdates)
            {
                Console.WriteLine("Available: {0} {1} {2}", update.Id, update.Severity, update.Title);
            }
            foreach (ISesuUpdate update in UpdateManager.HiddenUpdates)
            {
                Console.WriteLine("Hidden: {0} {1} {2}", update.Id, update.Severity, update.Title);
            }

            Log.CloseAndFlush();
        }
    }
}
