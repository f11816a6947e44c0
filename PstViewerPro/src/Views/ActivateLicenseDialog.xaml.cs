/*
 * License activation window whose code-behind only closes it, on Escape or the Close button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PstViewer.ViewModels;

namespace PstViewer.Views;

public partial class ActivateLicenseDialog : Window
{
	public ActivateLicenseDialog()
	{
		InitializeComponent();
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		base.OnPreviewKeyDown(e);
		// Marking Escape handled stops it from reaching controls inside the window.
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
