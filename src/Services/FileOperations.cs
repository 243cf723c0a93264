/*
 * Copies files and folders into a target folder without overwriting, sends folder contents to the
 * Recycle Bin while sparing chosen paths, and builds names that are free and valid on the file
 * system. Copying reports progress and checks cancellation between items. Clearing compares paths
 * only after NormalizePath and ignores case, so a preserved entry matches however it was spelled.
 * Recycle Bin removal goes through the Visual Basic FileSystem API with error dialogs allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.FileIO;

namespace ZENBEVIK.Ingest.Services
{
    public static class FileOperations
    {
        public static int CopyPathsToDirectory(IEnumerable<string> sourcePaths, string destinationDirectory)
        {
            return CopyPathsToDirectory(sourcePaths, destinationDirectory, null, CancellationToken.None);
        }

        /// <summary>
        /// Returns how many top-level files and folders were copied. Blank entries are dropped, and
        /// paths that exist as neither a file nor a folder are skipped without error. Each copy
        /// goes to a free name from GetUniquePath, so existing items are not overwritten.
        /// Cancellation throws OperationCanceledException and leaves items already copied in place.
        /// </summary>
        public static int CopyPathsToDirectory(IEnumerable<string> sourcePaths, string destinationDirectory, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            if (sourcePaths == null)
            {
                return 0;
            }

            Directory.CreateDirectory(destinationDirectory);
            int copied = 0;
            List<string> source = sourcePaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            // The floor of 1 avoids dividing by zero when every entry was blank.
            int total = Math.Max(1, source.Count);
            foreach (string sourcePath in source)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(sourcePath))
                {
                    string targetFile = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
                    File.Copy(sourcePath, targetFile);
                    copied++;
                }
                else if (Directory.Exists(sourcePath))
                {
                    string targetDirectory = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
                    CopyDirectory(sourcePath, targetDirectory, cancellationToken);
                    copied++;
                }

                if (progress != null)
                {
                    // The percent counts copied items only, so with 4 sources of which one is
                    // missing, the last report is 75.
                    progress.Report(OperationProgress.Create(BucketOperationKind.Copy, (int)(copied * 100.0 / total), "Копирование"));
                }
            }

            return copied;
        }

        public static void ClearDirectoryToRecycleBin(string directory)
        {
            ClearDirectoryToRecycleBin(directory, Enumerable.Empty<string>());
        }

        public static void MoveFileToRecycleBin(string path)
        {
            if (File.Exists(path))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }

        public static void MoveDirectoryToRecycleBin(string path)
        {
            if (Directory.Exists(path))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }

        public static bool HasEntries(string directory)
        {
            return Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any();
        }

        public static void ClearDirectoryToRecycleBin(string directory, IEnumerable<string> preservePaths)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            // Preserved paths are normalized once and compared without regard to case; blank
            // entries are ignored and a null list preserves nothing.
            var preserved = new HashSet<string>((preservePaths ?? Enumerable.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => NormalizePath(path)), StringComparer.OrdinalIgnoreCase);
            ClearDirectoryContentsToRecycleBin(NormalizePath(directory), preserved);
        }

        /// <summary>
        /// Files that are not preserved are recycled first. A preserved child folder is kept whole.
        /// A child that contains a preserved path somewhere below it is cleared recursively and
        /// recycled only if it ends up empty. Any other child is recycled whole. The directory
        /// passed in is not removed here.
        /// </summary>
        private static void ClearDirectoryContentsToRecycleBin(string directory, HashSet<string> preserved)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (!preserved.Contains(NormalizePath(file)))
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
            }

            foreach (string child in Directory.GetDirectories(directory))
            {
                string normalizedChild = NormalizePath(child);
                if (preserved.Contains(normalizedChild))
                {
                    continue;
                }

                if (HasPreservedDescendant(normalizedChild, preserved))
                {
                    ClearDirectoryContentsToRecycleBin(normalizedChild, preserved);
                    // Entries left here mean a preserved path is still inside, so the folder
                    // stays.
                    if (!Directory.EnumerateFileSystemEntries(normalizedChild).Any())
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(normalizedChild, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    }
                    continue;
                }

                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(child, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }

        /// <summary>
        /// Appends " (n)" before the extension, with n from 1 to 9999, and checks both files and
        /// folders. Example: if report.txt is taken, the result is report (1).txt; a folder named
        /// v1.2 becomes v1 (1).2, because ".2" counts as its extension. Throws IOException when
        /// every candidate is taken.
        /// </summary>
        public static string GetUniquePath(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int index = 1; index < 10000; index++)
            {
                string candidate = Path.Combine(directory, name + " (" + index + ")" + extension);
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new IOException("Не удалось подобрать свободное имя для " + path);
        }

        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "ZENBEVIK-Ingest";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            // Each invalid character becomes an underscore, then surrounding whitespace is
            // trimmed; a result left blank falls back to the fixed default name.
            string clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(clean) ? "ZENBEVIK-Ingest" : clean;
        }

        /// <summary>
        /// Creates folders first so that empty ones are reproduced, then copies files, creating
        /// parent folders again before each copy. Relative paths are made by cutting
        /// sourceDirectory off the front, which relies on each scanned path starting with exactly
        /// that string. File.Copy is called without overwrite and throws if the target already
        /// exists.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(targetDirectory);
            foreach (string directory in SafeFileScanner.GetDirectories(sourceDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = directory.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetDirectory, relative));
            }
            foreach (string file in SafeFileScanner.GetFiles(sourceDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = file.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(targetDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private static bool HasPreservedDescendant(string directory, HashSet<string> preserved)
        {
            // The trailing separator makes C:\x match C:\x\y but not C:\xy.
            string prefix = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return preserved.Any(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the full path without trailing separators, except that a bare root keeps its
        /// separator. Example: C:\a\ gives C:\a, while C:\ stays C:\ and is not cut down to C:.
        /// </summary>
        private static string NormalizePath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            string normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(normalized, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                ? root
                : normalized;
        }
    }
}
