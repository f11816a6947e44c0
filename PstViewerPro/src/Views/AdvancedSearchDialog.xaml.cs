/*
 * Advanced search window: double-clicking a result row runs the view model's navigate command for
 * the selected result and then closes; Escape or the close button also closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PstViewer.ViewModels;

namespace PstViewer.Views;

public partial class AdvancedSearchDialog : Window
{
    public AdvancedSearchDialog()
    {
        InitializeComponent();
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no selected result, or with a different DataContext, leaves the
        // dialog open.
        if (DataContext is AdvancedSearchViewModel vm && vm.SelectedSearchResult != null)
        {
            // Navigate to selected item and close the search dialog
            vm.NavigateToResultCommand.Execute(null);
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

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
