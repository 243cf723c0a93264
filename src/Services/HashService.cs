/*
 * Writes checksum sidecar files for a set of files and algorithms, one line per file holding the
 * hash, two spaces and the file name. Progress is mapped into a percent window the caller
 * supplies, so hashing can fill part of a larger operation's progress bar. MD5 and the SHA family
 * use the framework's hash classes; CRC-32 and CRC-64 use table-driven code here, and each lookup
 * table is built once on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class HashService
    {
        public List<string> WriteHashFiles(IEnumerable<string> files, IEnumerable<HashAlgorithmKind> algorithms)
        {
            return WriteHashFiles(files, algorithms, false, null, CancellationToken.None, 0, 100);
        }

        /// <summary>
        /// Missing files are dropped and duplicate algorithms collapsed; if either list ends up
        /// empty, nothing is written. Each file and algorithm pair writes to file.ext, or, with
        /// replaceExtension, to the file's name with its extension swapped. The returned list holds
        /// each written target once, in the order it was first written.
        /// </summary>
        public List<string> WriteHashFiles(IEnumerable<string> files, IEnumerable<HashAlgorithmKind> algorithms, bool replaceExtension, IProgress<OperationProgress> progress, CancellationToken cancellationToken, int startPercent, int endPercent)
        {
            List<string> source = files == null ? new List<string>() : files.Where(File.Exists).ToList();
            List<HashAlgorithmKind> kinds = algorithms == null ? new List<HashAlgorithmKind>() : algorithms.Distinct().ToList();
            var result = new List<string>();
            if (source.Count == 0 || kinds.Count == 0)
            {
                return result;
            }

            int total = Math.Max(1, source.Count * kinds.Count);
            int completed = 0;
            foreach (string file in source)
            {
                foreach (HashAlgorithmKind kind in kinds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string extension = GetFileExtension(kind);
                    string target = replaceExtension ? Path.ChangeExtension(file, extension) : file + "." + extension;
                    // A target already written during this call is appended to; any other target
                    // is overwritten. Example: with replaceExtension, clip.mov and clip.wav both
                    // map to clip.md5, so the second line is added to the same file. A sidecar
                    // left over from an earlier run is replaced.
                    bool append = result.Contains(target);
                    using (var stream = new StreamWriter(target, append, Encoding.UTF8))
                    {
                        stream.WriteLine(ComputeHash(file, kind) + "  " + Path.GetFileName(file));
                    }
                    if (!append)
                    {
                        result.Add(target);
                    }
                    completed++;
                    Report(progress, startPercent, endPercent, completed, total);
                }
            }

            return result;
        }

        private static void Report(IProgress<OperationProgress> progress, int startPercent, int endPercent, int completed, int total)
        {
            if (progress == null)
            {
                return;
            }

            // Maps completed/total linearly into the window. Example: with start 20, end 80 and 3
            // of 6 done, the result is 20 + (int)(60 × 0.5) = 50.
            int percent = startPercent + (int)((endPercent - startPercent) * (completed / (double)Math.Max(1, total)));
            progress.Report(OperationProgress.Create(BucketOperationKind.Hash, percent, "Хэши"));
        }

        public static string GetDisplayName(HashAlgorithmKind algorithm)
        {
            switch (algorithm)
            {
                case HashAlgorithmKind.Crc32: return "CRC-32";
                case HashAlgorithmKind.Crc64: return "CRC-64";
                case HashAlgorithmKind.Md5: return "MD5";
                case HashAlgorithmKind.Sha1: return "SHA-1";
                case HashAlgorithmKind.Sha256: return "SHA-256";
                case HashAlgorithmKind.Sha512: return "SHA-512";
                default: return algorithm.ToString();
            }
        }

        public static string GetFileExtension(HashAlgorithmKind algorithm)
        {
            switch (algorithm)
            {
                case HashAlgorithmKind.Crc32: return "crc32";
                case HashAlgorithmKind.Crc64: return "crc64";
                case HashAlgorithmKind.Md5: return "md5";
                case HashAlgorithmKind.Sha1: return "sha1";
                case HashAlgorithmKind.Sha256: return "sha256";
                case HashAlgorithmKind.Sha512: return "sha512";
                // Unknown values fall back to the lowercased enum name, so a new kind still gets
                // an extension.
                default: return algorithm.ToString().ToLowerInvariant();
            }
        }

        private static string ComputeHash(string file, HashAlgorithmKind algorithm)
        {
            switch (algorithm)
            {
                case HashAlgorithmKind.Crc32: return ComputeCrc32(file).ToString("x8");
                case HashAlgorithmKind.Crc64: return ComputeCrc64(file).ToString("x16");
                case HashAlgorithmKind.Md5: return ComputeManagedHash(file, MD5.Create());
                case HashAlgorithmKind.Sha1: return ComputeManagedHash(file, SHA1.Create());
                case HashAlgorithmKind.Sha256: return ComputeManagedHash(file, SHA256.Create());
                case HashAlgorithmKind.Sha512: return ComputeManagedHash(file, SHA512.Create());
                // Unlike the two name lookups, hashing has no fallback, so a new enum value must
                // be handled here.
                default: throw new NotSupportedException("Хэш не поддерживается: " + algorithm.ToString());
            }
        }

        private static string ComputeManagedHash(string file, HashAlgorithm algorithm)
        {
            using (algorithm)
            using (FileStream stream = File.OpenRead(file))
            {
                // Produces lowercase hex without separators, two characters per byte.
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Uses a reflected, table-driven CRC. The register starts as all ones, and each byte
        /// indexes the table with the low byte of the register XOR the input. The result is
        /// complemented at the end. Bytes are read one at a time through FileStream's buffer.
        /// </summary>
        private static uint ComputeCrc32(string file)
        {
            uint[] table = Crc32Table.Value;
            uint crc = uint.MaxValue;
            using (FileStream stream = File.OpenRead(file))
            {
                int value;
                while ((value = stream.ReadByte()) >= 0)
                {
                    crc = (crc >> 8) ^ table[(crc ^ (byte)value) & 0xff];
                }
            }
            return ~crc;
        }

        private static class Crc32Table
        {
            public static readonly uint[] Value = Create();

            /// <summary>
            /// Each entry is its index shifted right eight times, with the constant XORed in
            /// whenever the bit shifted out was 1.
            /// </summary>
            private static uint[] Create()
            {
                var table = new uint[256];
                for (uint index = 0; index < table.Length; index++)
                {
                    uint item = index;
                    for (int step = 0; step < 8; step++)
                    {
                        item = (item & 1) == 1 ? (item >> 1) ^ 0xedb88320 : item >> 1;
                    }
                    table[index] = item;
                }
                return table;
            }
        }

        /// <summary>
        /// Follows the same scheme as ComputeCrc32 with a 64-bit register and its own table;
        /// ComputeHash formats the result as 16 hex digits.
        /// </summary>
        private static ulong ComputeCrc64(string file)
        {
            ulong[] table = Crc64Table.Value;
            ulong crc = ulong.MaxValue;
            using (FileStream stream = File.OpenRead(file))
            {
                int value;
                while ((value = stream.ReadByte()) >= 0)
                {
                    crc = (crc >> 8) ^ table[(crc ^ (byte)value) & 0xff];
                }
            }
            return ~crc;
        }

        private static class Crc64Table
        {
            public static readonly ulong[] Value = Create();

            private static ulong[] Create()
            {
                var table = new ulong[256];
                for (ulong index = 0; index < (ulong)table.Length; index++)
                {
                    ulong item = index;
                    for (int step = 0; step < 8; step++)
                    {
                        item = (item & 1) == 1 ? (item >> 1) ^ 0xc96c5795d7870f42 : item >> 1;
                    }
                    table[index] = item;
                }
                return table;
            }
        }
    }
}
