/*
 * Shows the standard open-folder and open-file dialogs and returns the chosen path, or null when
 * the user cancels. Both file pickers use one shared dialog setup filtered to PST files, and every
 * start folder passes through ExistingFolder first.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PstViewer.Services
{
    /// <summary>Folder and PST pickers over WPF's common dialogs. Cancel returns null.</summary>
    public static class ModernFolderPicker
    {
        private const string PstFilter = "Outlook data files (*.pst)|*.pst|All files (*.*)|*.*";

        public static string? PickFolder(IntPtr owner, string title, string? initialFolder)
        {
            var dialog = new OpenFolderDialog { Title = title, InitialDirectory = ExistingFolder(initialFolder) };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a choice;
            // false or null both give null.
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }

        public static string? PickPstFile(IntPtr owner, string title, string? initialFolder)
        {
            var dialog = NewFileDialog(title, initialFolder, multiselect: false);
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static string[]? PickPstFiles(IntPtr owner, string title, string? initialFolder)
        {
            var dialog = NewFileDialog(title, initialFolder, multiselect: true);
            return dialog.ShowDialog() == true ? dialog.FileNames : null;
        }

        private static OpenFileDialog NewFileDialog(string title, string? initialFolder, bool multiselect) => new OpenFileDialog
        {
            Title = title,
            Filter = PstFilter,
            Multiselect = multiselect,
            CheckFileExists = true,
            InitialDirectory = ExistingFolder(initialFolder)
        };

        private static string ExistingFolder(string? folder)
        {
            try
            {
                // A blank or missing folder, or any error while checking it, becomes an empty
                // string. That leaves the dialog at its own default start location instead of a
                // path that does not exist.
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
