/*
 * Describes one archiver: where its executable is, whether it was found, which features and
 * archive types it supports, and how its process window is shown. ArchiveService checks Available
 * and Supports before running it.
 */
using System.Collections.Generic;
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class ArchiverInfo
    {
        public ArchiveTool Tool { get; set; }
        public string DisplayName { get; set; }
        public string ExecutablePath { get; set; }
        public bool Available { get; set; }
        public bool SupportsCompression { get; set; }
        public bool SupportsSplit { get; set; }
        public bool SupportsTest { get; set; }
        public ArchiveProcessWindowMode WindowMode { get; set; }
        public List<ArchiveType> SupportedTypes { get; set; }

        public bool Supports(ArchiveType archiveType)
        {
            return SupportedTypes.Contains(archiveType);
        }

        /// <summary>
        /// Builds an entry for a tool that isn't installed. Available and every feature flag stay
        /// false and the type list is empty, so Supports returns false for any type.
        /// </summary>
        public static ArchiverInfo Unavailable(ArchiveTool tool, string displayName)
        {
            return new ArchiverInfo
            {
                Tool = tool,
                DisplayName = displayName,
                ExecutablePath = string.Empty,
                SupportedTypes = new List<ArchiveType>()
            };
        }
    }
}
