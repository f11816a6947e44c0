/*
 * Exit confirmation dialog: Exit sets DialogResult true and Cancel sets it false, which closes the
 * modal window and gives MainWindow's closing handler its answer.
 */
using System.Windows;

namespace PstViewer.Views;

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
