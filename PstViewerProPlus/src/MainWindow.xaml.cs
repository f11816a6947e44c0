/*
 * Code-behind for the main window. Dragged .pst files and folders are handed to the shell view
 * model, which then starts processing. Closing asks for confirmation and disposes the shell once
 * the user agrees. Escape cancels a running operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PstViewer.ViewModels;

namespace PstViewer;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Set once exit is confirmed, so a later Closing event disposes the shell without prompting
    /// again.
    /// </summary>
    private bool _exitConfirmed;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A drop is accepted when at least one path ends in .pst or is an existing folder; the .pst
    /// check doesn't test whether the file exists.
    /// </summary>
    private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null && files.Any(f => f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) || Directory.Exists(f)))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
        }
        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null && DataContext is WizardShellViewModel shellViewModel)
            {
                var pstFiles = new List<string>();
                // Folders are searched recursively for *.pst. If that search throws, the folder
                // contributes nothing and the other paths are still used.
                foreach (var file in files)
                {
                    if (file.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                    {
                        pstFiles.Add(file);
                    }
                    else if (Directory.Exists(file))
                    {
                        try
                        {
                            pstFiles.AddRange(Directory.GetFiles(file, "*.pst", SearchOption.AllDirectories));
                        }
                        catch { }
                    }
                }

                // Nothing starts when no .pst was found, for example for a dropped folder without
                // any.
                if (pstFiles.Count > 0)
                {
                    shellViewModel.AddPstPaths(pstFiles);
                    await shellViewModel.StartProcessingAsync();
                }
            }
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            if (_exitConfirmed)
            {
                (DataContext as WizardShellViewModel)?.Dispose();
                return;
            }

            var prompt = new PstViewer.Views.ExitConfirmDialog();
            if (IsVisible)
            {
                prompt.Owner = this;
            }

            // Only an explicit true from the Exit button closes the window. A false or null result
            // cancels the close.
            if (prompt.ShowDialog() == true)
            {
                _exitConfirmed = true;
                (DataContext as WizardShellViewModel)?.Dispose();
            }
            else
            {
                e.Cancel = true;
            }
        }
        catch
        {
            // If the prompt or the dispose throws, the window is still allowed to close.
            e.Cancel = false;
        }
    }

    private void Window_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape acts only while the viewer is busy and the cancel command can execute; otherwise
        // the key is left unhandled.
        if (e.Key == System.Windows.Input.Key.Escape && DataContext is WizardShellViewModel shellViewModel && shellViewModel.Viewer.IsBusy && shellViewModel.Viewer.CancelOperationCommand.CanExecute(null))
        {
            shellViewModel.Viewer.CancelOperationCommand.Execute(null);
            e.Handled = true;
        }
    }
}
