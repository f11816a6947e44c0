/*
 * Exit confirmation dialog: setting DialogResult closes it, and ShowDialog returns false for
 * Cancel and true for Exit.
 */
using System.Windows;

namespace PstViewer.Views
{
    public partial class ExitConfirmDialog : Window
    {
        public ExitConfirmDialog()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
