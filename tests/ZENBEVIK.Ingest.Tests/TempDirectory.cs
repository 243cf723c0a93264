/*
 * Provides a throwaway folder under the system temp path with a unique GUID name. Write creates
 * any missing parent folders before writing a file, and Dispose deletes the folder with everything
 * in it.
 */
using System;
using System.IO;

namespace ZENBEVIK.Ingest.Tests
{
    internal sealed class TempDirectory : IDisposable
    {
        public TempDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenbevik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Write(string relativePath, string content)
        {
            string path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            // The recursive delete removes whatever a test left inside, including archives and
            // subfolders it created.
            Directory.Delete(Path, true);
        }
    }
}
