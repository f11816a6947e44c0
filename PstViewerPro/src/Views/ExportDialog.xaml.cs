/*
 * Export dialog code-behind that only closes the window when Escape is pressed; all other
 * behaviour comes from its XAML layout and DataContext.
 */
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using PstViewer.ViewModels;
using PstViewer.Views;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace PstViewer.Views;

public partial class ExportDialog : Window
{
    public ExportDialog()
    {
        InitializeComponent();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
