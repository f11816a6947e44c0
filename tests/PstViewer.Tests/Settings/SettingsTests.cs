/*
 * Checks that FileUserSettingsService keeps the theme and the recent-case list in a settings file
 * under XDG_DATA_HOME. The constructor points that variable at a fresh temp folder and Dispose
 * restores its previous value. A recent case is kept only while its folder holds the
 * CaseManifest.json that Case writes.
 */
using System;
using System.IO;
using PstViewer.Services;
using PstViewer.Tests.Licence;
using Xunit;

namespace PstViewer.Tests.Settings
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, and the environment variable changed
    /// here is shared by the whole process.
    /// </summary>
    [Collection(nameof(UserProfileCollection))]
    public sealed class SettingsTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value from
        /// before the override.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);

        public void Dispose()
        {
            // The variable is restored before the temp folder is deleted.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            _temp.Dispose();
        }

        [Fact]
        public void ThemeAndRecentCases_AreKeptAcrossInstances()
        {
            string caseA = Case("A"), caseB = Case("B");
            var first = new FileUserSettingsService();
            // With no settings file yet, the theme is "Light" and the recent list is empty.
            Assert.Equal("Light", first.Theme);
            Assert.Empty(first.RecentCases);

            first.Theme = "Dark";
            first.AddRecentCase(caseA);
            first.AddRecentCase(caseB);
            first.AddRecentCase(caseA);                 // moves to the front, no duplicate
            first.Save();
            // The settings file is written under the redirected XDG_DATA_HOME.
            Assert.True(File.Exists(Path.Combine(_temp.Path, "SelnoTo", "PstViewer", "settings.txt")));

            var second = new FileUserSettingsService();
            Assert.Equal("Dark", second.Theme);
            // The most recently added case comes first.
            Assert.Equal(new[] { caseA, caseB }, second.RecentCases);

            second.RemoveRecentCase(caseA);
            File.Delete(Path.Combine(caseB, "CaseManifest.json"));   // no longer a case: dropped on load
            // For the list to be empty, removing caseA must have been saved without an explicit
            // Save, and caseB must have been dropped on load because its manifest is gone.
            Assert.Empty(new FileUserSettingsService().RecentCases);
        }

        private string Case(string name)
        {
            var root = Path.Combine(_temp.Path, name);
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "CaseManifest.json"), "{}");
            return root;
        }
    }
}
