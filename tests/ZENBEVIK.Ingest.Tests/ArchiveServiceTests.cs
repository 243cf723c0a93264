/*
 * Exercises ArchiveService end to end on real temporary folders, checking archive names, entry
 * contents, hash files and the folder left behind. CreateBucket fills a folder with a.txt and
 * dir/b.txt and returns a bucket with the given tool and type and no hashes; each test then
 * changes only the settings it is about. The 7-Zip tests depend on CatalogWithSevenZip to make the
 * catalog find the stub folder, and on a "7zz" executable reachable by name so that SevenZip can
 * list or test the produced archives. Crc32 and SyncProgress give independent checksums and
 * synchronous progress callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.Tests
{
    public class ArchiveServiceTests
    {
        [Fact]
        public async Task WindowsZipPacksFilesAndFoldersWithSuffixAndHashFiles()
        {
            using (var folder = new TempDirectory())
            {
                // CreateBucket's suffix template "-*TYPE*-*N*of*TOTAL*" has to turn into
                // "-text-1of1" for this single zip, so the whole folder becomes one archive named
                // Box-text-1of1.zip.
                BucketSettings bucket = CreateBucket(folder, ArchiveTool.WindowsZip, ArchiveType.Zip);
                bucket.Archive.Hashes = new List<HashAlgorithmKind> { HashAlgorithmKind.Md5, HashAlgorithmKind.Crc32 };

                ArchiveResult result = await new ArchiveService().ArchiveAsync(bucket, new ArchiverCatalog(), null, CancellationToken.None);

                string archive = Assert.Single(result.ArchiveFiles);
                Assert.Equal(Path.Combine(folder.Path, "Box-text-1of1.zip"), archive);
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // Zip entry names use forward slashes, so the file in the subfolder is looked
                    // up as "dir/b.txt" on every platform.
                    Assert.Equal("a", new StreamReader(zip.GetEntry("a.txt").Open()).ReadToEnd());
                    Assert.Equal("b", new StreamReader(zip.GetEntry("dir/b.txt").Open()).ReadToEnd());
                }

                byte[] bytes = File.ReadAllBytes(archive);
                // Hash files come in the order of bucket.Archive.Hashes (Md5 then Crc32) and sit
                // next to the archive with the algorithm name appended.
                Assert.Equal(new[] { archive + ".md5", archive + ".crc32" }, result.HashFiles);
                string md5 = BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
                // Each hash file holds the lowercase hex digest, two spaces and the bare archive
                // name, the same layout md5sum uses.
                Assert.Equal(md5 + "  Box-text-1of1.zip", File.ReadAllText(result.HashFiles[0]).Trim());
                // "x8" pads the CRC to eight hex digits, so a value such as 0x0000abcd is written
                // as "0000abcd".
                Assert.Equal(Crc32(bytes).ToString("x8") + "  Box-text-1of1.zip", File.ReadAllText(result.HashFiles[1]).Trim());
            }
        }

        /// <summary>
        /// BucketAndFileName prefixes each per-file archive with the bucket name and a dash, while
        /// FileNameOnly leaves no prefix.
        /// </summary>
        [Theory]
        [InlineData(PerFileArchiveNameMode.BucketAndFileName, "Box-")]
        [InlineData(PerFileArchiveNameMode.FileNameOnly, "")]
        public async Task SevenZipPacksEachEntryIntoItsOwnArchive(PerFileArchiveNameMode mode, string prefix)
        {
            using (var folder = new TempDirectory())
            {
                BucketSettings bucket = CreateBucket(folder, ArchiveTool.SevenZip, ArchiveType.SevenZ);
                bucket.Archive.PerFileArchive = true;
                bucket.Archive.PerFileNameMode = mode;
                // With two top-level entries (a.txt and dir), *N* and *TOTAL* give "-1of2" and
                // "-2of2", and the archives are expected in that order.
                bucket.Archive.SuffixTemplate = "-*N*of*TOTAL*";

                ArchiveResult result = await new ArchiveService().ArchiveAsync(bucket, CatalogWithSevenZip(), null, CancellationToken.None);

                Assert.Equal(
                    new[] { Path.Combine(folder.Path, prefix + "a.txt-1of2.7z"), Path.Combine(folder.Path, prefix + "dir-2of2.7z") },
                    result.ArchiveFiles);
                // CreateBucket cleared Hashes, so no hash files are expected.
                Assert.Empty(result.HashFiles);
                string first = SevenZip("l -ba " + result.ArchiveFiles[0]);
                Assert.Contains("a.txt", first);
                // The first archive must hold only a.txt, which shows that each top-level entry is
                // packed separately and the folder's contents stay in their own archive.
                Assert.DoesNotContain("b.txt", first);
                Assert.Contains("dir/b.txt", SevenZip("l -ba " + result.ArchiveFiles[1]));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SevenZipSplitsBySizeIntoVolumes(bool replaceHashExtension)
        {
            using (var folder = new TempDirectory())
            {
                // 2,600,000 random bytes barely compress, so 1 MB volumes of 1,048,576 bytes give
                // 2.48 volumes, which means three files (.001 to .003). The fixed seed 7 keeps the
                // data and the volume sizes the same on every run.
                var data = new byte[2600000];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(Path.Combine(folder.Path, "data.bin"), data);
                var bucket = new BucketSettings { Name = "Box", Path = folder.Path };
                bucket.Archive.Archiver = ArchiveTool.SevenZip;
                bucket.Archive.ArchiveType = ArchiveType.SevenZ;
                bucket.Archive.Compression = Models.CompressionLevel.Low;
                bucket.Archive.SplitMode = SplitMode.BySize;
                bucket.Archive.SplitSizeMb = 1;
                // An empty suffix template leaves the bare bucket name, so the volumes are
                // Box.7z.001 and onward.
                bucket.Archive.SuffixTemplate = string.Empty;
                bucket.Archive.Hashes = new List<HashAlgorithmKind> { HashAlgorithmKind.Sha1 };
                bucket.Archive.ReplaceHashExtension = replaceHashExtension;

                ArchiveResult result = await new ArchiveService().ArchiveAsync(bucket, CatalogWithSevenZip(), null, CancellationToken.None);

                Assert.Equal(new[] { "Box.7z.001", "Box.7z.002", "Box.7z.003" }, result.ArchiveFiles.Select(Path.GetFileName));
                Assert.All(result.ArchiveFiles, volume => Assert.True(new FileInfo(volume).Length <= 1024 * 1024));
                // With ReplaceHashExtension set, one Box.7z.sha1 replaces the volume number.
                // Without it, each volume gets its own "<volume>.sha1". In both cases the lines
                // read in order must be one digest line per volume, which the next assertion
                // checks.
                Assert.Equal(replaceHashExtension ? new[] { Path.Combine(folder.Path, "Box.7z.sha1") } : result.ArchiveFiles.Select(volume => volume + ".sha1"), result.HashFiles);
                using (SHA1 sha1 = SHA1.Create())
                {
                    Assert.Equal(
                        result.ArchiveFiles.Select(volume => BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(volume))).Replace("-", string.Empty).ToLowerInvariant() + "  " + Path.GetFileName(volume)),
                        result.HashFiles.SelectMany(File.ReadAllLines));
                }

                // Testing the first volume makes 7-Zip read the whole split set, so "Everything is
                // Ok" means the volumes join back into a valid archive.
                Assert.Contains("Everything is Ok", SevenZip("t " + result.ArchiveFiles[0]));
            }
        }

        [Fact]
        public async Task MoveArchivePutsArchivesAndHashesInTheOtherFolder()
        {
            using (var folder = new TempDirectory())
            using (var target = new TempDirectory())
            {
                BucketSettings bucket = CreateBucket(folder, ArchiveTool.WindowsZip, ArchiveType.Zip);
                bucket.Archive.MoveArchive = true;
                bucket.Archive.MoveArchivePath = target.Path;
                bucket.Archive.Hashes = new List<HashAlgorithmKind> { HashAlgorithmKind.Sha256 };
                var operations = new List<BucketOperationKind>();

                // SyncProgress records each reported operation at the moment it is reported.
                // Progress<T> would post to a context or the thread pool, and some reports could
                // arrive after the call returned.
                ArchiveResult result = await new ArchiveService().ArchiveAsync(bucket, new ArchiverCatalog(), new SyncProgress(p => operations.Add(p.Operation)), CancellationToken.None);

                string archive = Path.Combine(target.Path, "Box-text-1of1.zip");
                Assert.Equal(new[] { archive }, result.ArchiveFiles);
                Assert.Equal(new[] { archive + ".sha256" }, result.HashFiles);
                Assert.True(File.Exists(archive + ".sha256"));
                // After the move only the original a.txt and dir are left in the bucket folder, so
                // neither the archive nor its hash file stays behind.
                Assert.Equal(new[] { "a.txt", "dir" }, Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName).OrderBy(n => n));
                // Distinct keeps the order of first appearance, so the phases have to start in the
                // order Archive, Export, Hash.
                Assert.Equal("Archive, Export, Hash", string.Join(", ", operations.Distinct()));
            }
        }

        [Fact]
        public async Task UnavailableToolFailsWithItsNameAndType()
        {
            using (var folder = new TempDirectory())
            {
                // This relies on the catalog not finding WinRAR. The error message must then name
                // both the tool and the archive type.
                BucketSettings bucket = CreateBucket(folder, ArchiveTool.WinRar, ArchiveType.Rar5);

                var error = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => new ArchiveService().ArchiveAsync(bucket, new ArchiverCatalog(), null, CancellationToken.None));

                Assert.Contains("WinRAR", error.Message);
                Assert.Contains("RAR5", error.Message);
            }
        }

        [Fact]
        public async Task CancellationStopsTheArchiverAndLeavesNoArchive()
        {
            using (var folder = new TempDirectory())
            using (var cancellation = new CancellationTokenSource())
            {
                BucketSettings bucket = CreateBucket(folder, ArchiveTool.SevenZip, ArchiveType.SevenZ);

                // The first progress report cancels the token from inside the service's call,
                // because SyncProgress runs the callback synchronously. The service must then stop
                // and throw an OperationCanceledException or a subclass of it.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => new ArchiveService().ArchiveAsync(bucket, CatalogWithSevenZip(), new SyncProgress(_ => cancellation.Cancel()), cancellation.Token));

                // Only the source entries may remain, so an archive that was started has to be
                // removed when the run is cancelled.
                Assert.Equal(new[] { "a.txt", "dir" }, Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        private static BucketSettings CreateBucket(TempDirectory folder, ArchiveTool tool, ArchiveType type)
        {
            folder.Write("a.txt", "a");
            folder.Write(Path.Combine("dir", "b.txt"), "b");
            var bucket = new BucketSettings { Name = "Box", Path = folder.Path };
            bucket.Archive.Archiver = tool;
            bucket.Archive.ArchiveType = type;
            bucket.Archive.SuffixTemplate = "-*TYPE*-*N*of*TOTAL*";
            // Hashes starts with a non-empty default list (the settings round-trip test compares
            // against it), so it is cleared to make hash files opt-in for each test.
            bucket.Archive.Hashes.Clear();
            return bucket;
        }

        // Registers stubs/7-Zip as 7-Zip's folder, as 7-Zip's installer does on Windows, while the catalog looks for it.
        private static ArchiverCatalog CatalogWithSevenZip()
        {
            // Walks up from the test binaries' folder until a stubs/7-Zip folder appears. If there
            // is none, GetDirectoryName returns null at the root and Path.Combine throws instead
            // of looping forever.
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "stubs", "7-Zip")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            // CreateSubKey opens the key or creates it, so an existing key has its Path value
            // overwritten.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\7-Zip"))
            {
                key.SetValue("Path", Path.Combine(directory, "stubs", "7-Zip"));
            }

            // The key is deleted in finally right after the constructor returns, so the catalog
            // has to read the install path while it is being constructed. The key is removed even
            // if the constructor throws.
            try
            {
                return new ArchiverCatalog();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\7-Zip");
            }
        }

        private static string SevenZip(string arguments)
        {
            // The output is redirected and read to the end before WaitForExit, so a long listing
            // cannot fill the pipe and block the child process.
            var startInfo = new ProcessStartInfo("7zz", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Bitwise reflected CRC-32 with the usual zip polynomial 0xedb88320, computed separately
        /// from the service so the .crc32 file can be checked independently.
        /// </summary>
        private static uint Crc32(byte[] bytes)
        {
            uint crc = uint.MaxValue;
            foreach (byte value in bytes)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    // -(int)(crc & 1) is 0 or -1, so the mask is either zero or all ones, and the
                    // polynomial is XORed in only when the bit shifted out was 1.
                    crc = (crc >> 1) ^ (0xedb88320 & (uint)-(int)(crc & 1));
                }
            }

            // The final inversion balances the all-ones starting value. As an example, the
            // standard check string "123456789" gives cbf43926.
            return ~crc;
        }

        /// <summary>
        /// Calls the wrapped delegate on the reporting thread before Report returns, which the
        /// cancellation test needs to cancel in the middle of a run.
        /// </summary>
        private sealed class SyncProgress : IProgress<OperationProgress>
        {
            private readonly Action<OperationProgress> _report;

            public SyncProgress(Action<OperationProgress> report)
            {
                _report = report;
            }

            public void Report(OperationProgress value)
            {
                _report(value);
            }
        }
    }
}
