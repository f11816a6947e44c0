/*
 * Gives each test its own folder, named by a new GUID under a shared temp subfolder; File writes a
 * text file there and returns its path.
 */
using System;
using System.IO;

namespace PstViewer.Tests
{
    /// <summary>A scratch folder under the system temp path, deleted on dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pstviewer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name, string content)
        {
            var path = System.IO.Path.Combine(Path, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            // Locked or protected leftovers stay behind rather than failing the test.
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
