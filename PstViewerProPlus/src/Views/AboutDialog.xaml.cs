/*
 * Code-behind for the About dialog: two buttons open fixed web addresses through the shell, and
 * Escape or the close button closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace PstViewer.Views
{
    public partial class AboutDialog : Window
    {
        private const string WebsiteUrl = "https://vendor.example/";
        private const string PurchaseUrl = "https://vendor.example/buy/free-pst-viewer";

        public AboutDialog()
        {
            InitializeComponent();
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the shell's default handler. Any launch
                // failure is ignored.
                Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Preview events reach the window before its children, so Escape closes the dialog
        /// whichever control has focus.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
