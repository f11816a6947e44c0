/*
 * Code-behind for the advanced search dialog. Tab buttons set the view model's selected tab index.
 * Result and file buttons close the dialog only when something is selected, and a double-click
 * also runs the navigate command first.
 */
using System.Windows;
using System.Windows.Input;

namespace PstViewer.Views
{
    public partial class AdvancedSearchDialog : Window
    {
        public AdvancedSearchDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Index 0 is the search tab; TabDrive_Click sets 1.
        /// </summary>
        private void TabSearch_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PstViewer.ViewModels.AdvancedSearchViewModel vm)
            {
                vm.SelectedTabIndex = 0;
            }
        }

        private void TabDrive_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PstViewer.ViewModels.AdvancedSearchViewModel vm)
            {
                vm.SelectedTabIndex = 1;
            }
        }

        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Navigation runs before Close while the result is still selected. With nothing
            // selected, the double-click does nothing.
            if (DataContext is PstViewer.ViewModels.AdvancedSearchViewModel vm && vm.SelectedSearchResult != null)
            {
                vm.NavigateToResultCommand.Execute(null);
                Close();
            }
        }

        /// <summary>
        /// This handler only closes, and only when a result is selected.
        /// </summary>
        private void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PstViewer.ViewModels.AdvancedSearchViewModel vm && vm.SelectedSearchResult != null)
            {
                Close();
            }
        }

        /// <summary>
        /// Closes only when a discovered file is selected.
        /// </summary>
        private void OpenPstButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PstViewer.ViewModels.AdvancedSearchViewModel vm && vm.SelectedDiscoveredFile != null)
            {
                Close();
            }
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

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
