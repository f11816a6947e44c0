/*
 * About dialog whose two link buttons open fixed web addresses in the default browser through the
 * shell; it closes on Escape or its Close button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using PstViewer.ViewModels;
using PstViewer.Views;
using WpfMessageBox = System.Windows.MessageBox;

namespace PstViewer.Views;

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
			// UseShellExecute lets the shell choose the handler for a URL; without it
			// Process.Start would try to run the address as an executable.
			Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
		}
		catch
		{
			// Browser not available — silently ignore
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
			// Browser not available — silently ignore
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

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
