/*
 * Implements the dialog service with native pickers and themed message boxes, starting each picker
 * in a useful folder and remembering the user's choice. ResolveInitialFolder tries the caller's
 * folder, then three remembered settings folders, then the user's Downloads and Documents folders;
 * RememberLocation writes a picked path's folder back to settings so the next picker starts there.
 * Settings are optional, and without them nothing is remembered.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PstViewer.Services
{
    public sealed class WpfDialogService : IDialogService
    {
        private readonly IUserSettingsService _settings;

        public WpfDialogService(IUserSettingsService settings = null)
        {
            _settings = settings;
        }

        /// <summary>
        /// Accepts a file or a folder path and returns the folder; blank input, a path that doesn't
        /// exist and I/O errors all give null.
        /// </summary>
        private static string NormalizeFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (File.Exists(path)) return Path.GetDirectoryName(path);
                if (Directory.Exists(path)) return path;
            }
            catch { }
            return null;
        }

        private string ResolveInitialFolder(string initialFolder = null)
        {
            string explicitFolder = NormalizeFolder(initialFolder);
            if (!string.IsNullOrWhiteSpace(explicitFolder) && Directory.Exists(explicitFolder))
            {
                return explicitFolder;
            }

            // The most recently picked location beats the last PST folder, which beats the last
            // output folder, and each must still exist on disk to be used.
            if (_settings != null)
            {
                string last = _settings.LastSelectedLocation;
                if (!string.IsNullOrWhiteSpace(last) && Directory.Exists(last))
                    return last;

                string lastPst = _settings.LastPstFolder;
                if (!string.IsNullOrWhiteSpace(lastPst) && Directory.Exists(lastPst))
                    return lastPst;

                string lastOut = _settings.LastOutputBaseFolder;
                if (!string.IsNullOrWhiteSpace(lastOut) && Directory.Exists(lastOut))
                    return lastOut;
            }

            try
            {
                // Downloads is built from the profile path because Environment.SpecialFolder has
                // no member for it.
                string downloads = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                if (Directory.Exists(downloads))
                    return downloads;
            }
            catch { }

            // Documents is the last choice and is returned without checking that it exists.
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        private void RememberLocation(string filePathOrDir)
        {
            if (string.IsNullOrWhiteSpace(filePathOrDir) || _settings == null) return;
            try
            {
                // A file path stores its folder; anything else is treated as a folder and kept
                // only if it exists. Both settings get the same folder and are saved at once.
                string dir = File.Exists(filePathOrDir) ? Path.GetDirectoryName(filePathOrDir) : filePathOrDir;
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    _settings.LastSelectedLocation = dir;
                    _settings.LastPstFolder = dir;
                    _settings.Save();
                }
            }
            catch { }
        }

        public string PickCaseFolder(string initialFolder = null)
        {
            var start = ResolveInitialFolder(initialFolder);
            // Unlike the other pickers, the case-folder choice is not written back to settings.
            return ModernFolderPicker.PickFolder(IntPtr.Zero, 
                "Select a PST Viewer Pro+ case folder containing CaseManifest.json", 
                start);
        }

        public string PickPstFile(string initialFolder = null)
        {
            var start = ResolveInitialFolder(initialFolder);
            var result = ModernFolderPicker.PickPstFile(IntPtr.Zero, "Add PST working source", start);
            if (!string.IsNullOrWhiteSpace(result)) RememberLocation(result);
            return result;
        }

        public string[] PickPstFiles(string initialFolder = null)
        {
            var start = ResolveInitialFolder(initialFolder);
            var results = ModernFolderPicker.PickPstFiles(IntPtr.Zero, "Select PST file", start);
            // Only the first file's folder is remembered; a cancelled pick returns an empty array,
            // never null.
            if (results != null && results.Length > 0) RememberLocation(results[0]);
            return results ?? new string[0];
        }

        public string PickSavePath(string title, string filter, string suggestedFileName, string initialFolder = null)
        {
            // The save dialog starts only from the caller's folder, never a remembered one; a null
            // start leaves the choice to the dialog.
            var start = NormalizeFolder(initialFolder);

            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                FileName = suggestedFileName,
                InitialDirectory = start,
                RestoreDirectory = true,
                AddExtension = true,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool, so cancel and closing the dialog both give null
            // here.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public string PickFolder(string description, string initialFolder = null)
        {
            var start = ResolveInitialFolder(initialFolder);
            var result = ModernFolderPicker.PickFolder(IntPtr.Zero, description, start);
            if (!string.IsNullOrWhiteSpace(result)) RememberLocation(result);
            return result;
        }

        public bool Confirm(string message, string title, bool destructive = false)
        {
            return PstViewer.Views.ThemedMessageDialog.Confirm(message, title, destructive);
        }

        public bool ConfirmUpgrade(string featureName)
        {
            return PstViewer.Views.ThemedMessageDialog.ConfirmUpgrade(featureName);
        }

        public void ShowInfo(string message, string title = "PST Viewer Pro+")
        {
            PstViewer.Views.ThemedMessageDialog.ShowInfo(message, title);
        }

        public void ShowInfoWithFolder(string message, string folderPath, string title = "PST Viewer Pro+")
        {
            PstViewer.Views.ThemedMessageDialog.ShowInfoWithFolder(message, folderPath, title);
        }

        public void ShowError(string message, string title = "PST Viewer Pro+")
        {
            PstViewer.Views.ThemedMessageDialog.ShowError(message, title);
        }
    }
}
