/*
 * Gives each test its own uniquely named temp directory, builds file paths inside it, writes
 * app-config.json there and loads it as the global Settings. On dispose the directory is deleted
 * recursively.
 */
using System;
using System.IO;

namespace FiscalPrinter.Tests
{
    /// <summary>A fresh folder under the temp path, deleted on Dispose.</summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            // The "N" format drops the hyphens, and the GUID keeps concurrent tests out of each
            // other's folders.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        /// <summary>Writes app-config.json and loads it as Settings.Current.</summary>
        public Settings LoadSettings(string json)
        {
            System.IO.File.WriteAllText(File("app-config.json"), json);
            // Loading replaces the global Settings.Current, which is what gets returned.
            Settings.Load(File("app-config.json"));
            return Settings.Current;
        }

        public void Dispose()
        {
            // Only IOException is ignored, so a file still held open does not fail teardown.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
