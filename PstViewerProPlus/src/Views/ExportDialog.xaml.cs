/*
 * Code-behind for the export dialog: Escape closes it but leaves the key event unhandled.
 */
using System.Windows;
using System.Windows.Input;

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
