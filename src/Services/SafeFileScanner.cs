/*
 * Lists directory contents while treating unreadable directories as empty. Every Directory call
 * goes through Read, which turns IOException or UnauthorizedAccessException into an empty array.
 * An inaccessible folder therefore drops only its own contents instead of failing the whole scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZENBEVIK.Ingest.Services
{
    public static class SafeFileScanner
    {
        /// <summary>
        /// Returns only the directory's direct files and subfolders, not deeper ones.
        /// </summary>
        public static IEnumerable<string> GetEntries(string directory)
        {
            return Read(() => Directory.GetFileSystemEntries(directory));
        }

        public static IEnumerable<string> GetFiles(string directory)
        {
            // Returns files of the directory itself and of all its subdirectories, as a finished
            // list.
            return new[] { directory }.Concat(GetDirectories(directory)).SelectMany(path => Read(() => Directory.GetFiles(path))).ToList();
        }

        /// <summary>
        /// Walks depth-first with each parent before its children: for a\b and a\c\d it returns
        /// a\b, a\c, a\c\d.
        /// </summary>
        public static IEnumerable<string> GetDirectories(string directory)
        {
            var result = new List<string>();
            foreach (string child in Read(() => Directory.GetDirectories(directory)))
            {
                result.Add(child);
                result.AddRange(GetDirectories(child));
            }

            return result;
        }

        private static string[] Read(Func<string[]> read)
        {
            try
            {
                return read();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }
    }
}
