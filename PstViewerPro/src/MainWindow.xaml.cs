/*
 * Main window code-behind that accepts dropped .pst files and folders, asks before exiting, and
 * lets Escape cancel a running operation. Drops and key presses act only when the DataContext is
 * the WizardShellViewModel. Dropped paths go to AddPstPaths and then StartProcessingAsync, the
 * same sequence App uses for a .pst on the command line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PstViewer.Themes;
using PstViewer.ViewModels;
using PstViewer.Views;
using MessageBox = System.Windows.MessageBox;

namespace PstViewer;

public partial class MainWindow : Window
{
	/// <summary>
	/// Set once the exit dialog is accepted, so a later Closing skips the dialog and only disposes
	/// the shell.
	/// </summary>
	private bool _exitConfirmed;

	public MainWindow()
	{
		InitializeComponent();
	}

	private void Window_DragOver(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
			// Copy is offered if any item is a .pst name or an existing folder; folders are not
			// searched here, so a folder without .pst files still shows Copy and the drop then
			// adds nothing.
			if (files != null && files.Any(f =>
				f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) ||
				System.IO.Directory.Exists(f)))
			{
				e.Effects = DragDropEffects.Copy;
				e.Handled = true;
				return;
			}
		}

		e.Effects = DragDropEffects.None;
		e.Handled = true;
	}

	private async void Window_Drop(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
			if (files != null && DataContext is WizardShellViewModel shell)
			{
				var pstPaths = new List<string>();
				foreach (var file in files)
				{
					if (file.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
					{
						pstPaths.Add(file);
					}
					else if (System.IO.Directory.Exists(file))
					{
						try
						{
							// The search is recursive; if it throws anywhere under this folder,
							// all of that folder's results are lost, while other dropped items are
							// still kept.
							var dirPsts = System.IO.Directory.GetFiles(file, "*.pst", System.IO.SearchOption.AllDirectories);
							pstPaths.AddRange(dirPsts);
						}
						catch
						{
							// Ignore access denied or directory not found
						}
					}
				}

				// Nothing is queued or started when no .pst path was collected.
				if (pstPaths.Count > 0)
				{
					shell.AddPstPaths(pstPaths);
					await shell.StartProcessingAsync();
				}
			}
		}
	}

	private void Window_Closing(object? sender, CancelEventArgs e)
	{
		try
		{
			if (_exitConfirmed)
			{
				(DataContext as WizardShellViewModel)?.Dispose();
				return;
			}
			var dialog = new ExitConfirmDialog();
			// Owner is assigned only while the window is visible, because WPF rejects an owner
			// window that has not been shown.
			if (IsVisible)
			{
				dialog.Owner = this;
			}
			if (dialog.ShowDialog() == true)
			{
				_exitConfirmed = true;
				(DataContext as WizardShellViewModel)?.Dispose();
			}
			else
			{
				// Declining the dialog keeps the window open.
				e.Cancel = true;
			}
		}
		catch
		{
			// If native window teardown is already underway, prefer graceful shutdown over a redundant confirmation dialog.
			e.Cancel = false;
		}
	}

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Escape cancels only while the viewer is busy and the command allows it; otherwise the
		// key reaches the focused control.
		if (e.Key == Key.Escape && DataContext is WizardShellViewModel shell && shell.Viewer.IsBusy && shell.Viewer.CancelOperationCommand.CanExecute(null))
		{
			shell.Viewer.CancelOperationCommand.Execute(null);
			e.Handled = true;
		}
	}
}
