/*
 * Code-behind that only closes the license activation dialog, on Escape or its close button.
 */
using System.Windows;
using System.Windows.Input;

namespace PstViewer.Views
{
    public partial class ActivateLicenseDialog : Window
    {
        public ActivateLicenseDialog()
        {
            InitializeComponent();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
