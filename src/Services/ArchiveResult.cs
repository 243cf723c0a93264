/*
 * Holds the output of one archive run: the archive volumes moved into place and their hash files.
 */
using System.Collections.Generic;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class ArchiveResult
    {
        public List<string> ArchiveFiles { get; } = new List<string>();
        public List<string> HashFiles { get; set; } = new List<string>();
    }
}
