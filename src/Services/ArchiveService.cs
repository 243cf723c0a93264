/*
 * Archives a bucket's directory on a background thread, using either the built-in ZIP support or
 * an external archiver started as a process. Archive lists the bucket's top-level entries and
 * groups them into one archive or one archive per entry. It names each archive from the bucket
 * name plus a suffix template, and lets CreateArchive build the tool-specific command line. It
 * then moves the produced volumes to the target directory and writes hash files for them.
 * Intermediate output lives in a per-run temporary directory that is removed at the end. Progress
 * runs 0–70 for archiving, 70–80 for moving and 80–95 for hashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZENBEVIK.Ingest.Models;
using CompressionLevel = ZENBEVIK.Ingest.Models.CompressionLevel;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class ArchiveService
    {
        public Task<ArchiveResult> ArchiveAsync(BucketSettings bucket, ArchiverCatalog archivers, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only stops a start that is already cancelled; the
            // running work checks the token itself.
            return Task.Run(() => Archive(bucket, archivers, progress, cancellationToken), cancellationToken);
        }

        private static ArchiveResult Archive(BucketSettings bucket, ArchiverCatalog archivers, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            ArchiveSettings settings = bucket.Archive;
            ArchiverInfo archiver = archivers.Get(settings.Archiver);
            // Checked before any file work, so a missing or unsuitable tool fails at once with a
            // message naming the tool and the type.
            if (!archiver.Available || !archiver.Supports(settings.ArchiveType))
            {
                throw new InvalidOperationException(
                    $"Архиватор {archiver.DisplayName} не установлен или не поддерживает тип {ArchiverCatalog.GetArchiveTypeDisplayName(settings.ArchiveType)}.");
            }

            // Sorting is case-insensitive so group order, and with it the sequence numbers, are
            // stable between runs. An unreadable bucket directory gives an empty list.
            List<string> entries = SafeFileScanner.GetEntries(bucket.Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
            // In per-file mode each top-level entry becomes its own archive, and a whole
            // subdirectory counts as one entry. Otherwise a single group holds everything. With no
            // entries, per-file mode yields no groups.
            List<List<string>> groups = settings.PerFileArchive
                ? entries.Select(entry => new List<string> { entry }).ToList()
                : new List<List<string>> { entries };
            string targetDirectory = settings.MoveArchive ? settings.MoveArchivePath : bucket.Path;
            // A GUID-named folder per run keeps concurrent runs from sharing scratch files.
            string workDirectory = Path.Combine(Path.GetTempPath(), "ZENBEVIK-Ingest-" + Guid.NewGuid().ToString("N"));
            // One timestamp is taken for the whole run, so every archive from it carries the same
            // time in its suffix.
            DateTime now = DateTime.Now;
            var result = new ArchiveResult();
            try
            {
                for (int index = 0; index < groups.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Archiving gets 0–70 in equal steps per group. With 4 groups it reports 0,
                    // 17, 35 and 52.
                    Report(progress, BucketOperationKind.Archive, index * 70 / groups.Count, "Архивирование");
                    // Directories are expanded recursively into their files, so the primary-file
                    // and file-type choice and the split size are based on real files.
                    List<FileInfo> files = groups[index]
                        .SelectMany(entry => Directory.Exists(entry) ? SafeFileScanner.GetFiles(entry) : new[] { entry })
                        .Select(file => new FileInfo(file))
                        .ToList();
                    FileInfo primaryFile = SuffixResolver.FindPrimaryFile(files);
                    // Sequence and Part are the 1-based group index and Total is the group count,
                    // so the third of five archives gets 3 and 5.
                    var context = new SuffixContext
                    {
                        Bucket = bucket,
                        Now = now,
                        PrimaryFile = primaryFile,
                        VersionFile = primaryFile,
                        FileType = SuffixResolver.ResolveFileType(files),
                        Sequence = index + 1,
                        Part = index + 1,
                        Total = groups.Count
                    };
                    string name = GetBaseName(bucket, groups[index])
                        + new SuffixResolver().Resolve(settings.SuffixTemplate, context)
                        + ArchiverCatalog.GetExtension(settings.ArchiveType);
                    // Each group writes into its own numbered subfolder, so after the tool exits
                    // every file there belongs to this archive, split volumes included.
                    string outputDirectory = Path.Combine(workDirectory, (index + 1).ToString());
                    Directory.CreateDirectory(outputDirectory);
                    // Scratch files such as the intermediate tar or the cabinet directive go into
                    // workDirectory, outside outputDirectory, so they are never moved as volumes.
                    CreateArchive(archiver, settings, bucket.Path, groups[index], files, workDirectory, Path.Combine(outputDirectory, name), cancellationToken);

                    if (settings.MoveArchive)
                    {
                        // Moving gets 70–80. With 4 groups it reports 70, 72, 75 and 77.
                        Report(progress, BucketOperationKind.Export, 70 + index * 10 / groups.Count, "Перенос архива");
                    }

                    Directory.CreateDirectory(targetDirectory);
                    // Volumes are moved and recorded in name order, so split parts appear in
                    // sequence in ArchiveFiles.
                    foreach (string volume in Directory.GetFiles(outputDirectory).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                    {
                        // File.Move throws if the destination exists; the destination comes from
                        // FileOperations.GetUniquePath.
                        string target = FileOperations.GetUniquePath(Path.Combine(targetDirectory, Path.GetFileName(volume)));
                        File.Move(volume, target);
                        result.ArchiveFiles.Add(target);
                    }
                }

                // Hashes are computed only after every archive is in its final place, and cover
                // the 80–95 range.
                result.HashFiles = new HashService().WriteHashFiles(result.ArchiveFiles, settings.Hashes, settings.ReplaceHashExtension, progress, cancellationToken, 80, 95);
                return result;
            }
            finally
            {
                // Runs after success, failure or cancellation, and deletes scratch files and any
                // volumes not yet moved.
                if (Directory.Exists(workDirectory))
                {
                    Directory.Delete(workDirectory, true);
                }
            }
        }

        /// <summary>
        /// In single-archive mode the name is the sanitized bucket name. In per-file mode the entry
        /// name is used alone or after the bucket name: bucket "Photos" with entry "trip" gives
        /// "trip" or "Photos-trip".
        /// </summary>
        private static string GetBaseName(BucketSettings bucket, List<string> entries)
        {
            string bucketName = FileOperations.SanitizeFileName(bucket.Name);
            if (!bucket.Archive.PerFileArchive)
            {
                return bucketName;
            }

            string entryName = Path.GetFileName(entries[0]);
            return bucket.Archive.PerFileNameMode == PerFileArchiveNameMode.FileNameOnly ? entryName : bucketName + "-" + entryName;
        }

        /// <summary>
        /// Runs the chosen tool with sourceDirectory as the working directory, so entries are
        /// passed as bare quoted names and stored relative to the bucket. Compression and split
        /// switches are dropped when GetLevel returns empty or GetSplitSizeMb returns 0.
        /// </summary>
        private static void CreateArchive(ArchiverInfo archiver, ArchiveSettings settings, string sourceDirectory, List<string> entries, List<FileInfo> files, string workDirectory, string archivePath, CancellationToken cancellationToken)
        {
            string names = string.Join(" ", entries.Select(entry => Quote(Path.GetFileName(entry))));
            int splitSizeMb = GetSplitSizeMb(archiver, settings, files);
            ArchiveType type = settings.ArchiveType;
            switch (archiver.Tool)
            {
                case ArchiveTool.WindowsZip:
                    // The built-in ZIP path applies no splitting.
                    CreateZip(sourceDirectory, entries, archivePath, settings.Compression, cancellationToken);
                    return;
                case ArchiveTool.SevenZip:
                case ArchiveTool.PeaZip:
                case ArchiveTool.NanaZip:
                    string options = GetLevel(archiver, settings, " -mx9", " -mx5", " -mx1") + (splitSizeMb > 0 ? " -v" + splitSizeMb + "m" : string.Empty);
                    // tar.gz takes two passes: a tar is built in the work directory, then gzipped
                    // into the archive path. Level and split options apply only to the second
                    // pass. For an archive named x.tar.gz the intermediate is x.tar.
                    if (type == ArchiveType.TarGz)
                    {
                        string tarPath = Path.Combine(workDirectory, Path.GetFileNameWithoutExtension(archivePath));
                        Run(archiver, sourceDirectory, "a -ttar " + Quote(tarPath) + " " + names, cancellationToken);
                        Run(archiver, sourceDirectory, "a -tgzip" + options + " " + Quote(archivePath) + " " + Quote(tarPath), cancellationToken);
                        return;
                    }

                    Run(archiver, sourceDirectory, "a -t" + (type == ArchiveType.SevenZ ? "7z" : "zip") + options + " " + Quote(archivePath) + " " + names, cancellationToken);
                    return;
                case ArchiveTool.WinRar:
                    // Rar maps to -ma4 and Rar5 to -ma5; any other type is written as ZIP with
                    // -afzip.
                    Run(archiver, sourceDirectory,
                        "a -r -ep1"
                        + GetLevel(archiver, settings, " -m5", " -m3", " -m1")
                        + (type == ArchiveType.Rar ? " -ma4" : type == ArchiveType.Rar5 ? " -ma5" : " -afzip")
                        + (splitSizeMb > 0 ? " -v" + splitSizeMb + "m" : string.Empty)
                        + " " + Quote(archivePath) + " " + names,
                        cancellationToken);
                    return;
                case ArchiveTool.WinZip:
                    // Zipx adds -ez and every other type is plain ZIP. The split size is given in
                    // MB with -ys.
                    Run(archiver, sourceDirectory,
                        "-a -r -p"
                        + GetLevel(archiver, settings, " -ex", " -en", " -ef")
                        + (type == ArchiveType.Zipx ? " -ez" : string.Empty)
                        + (splitSizeMb > 0 ? " -ys" + splitSizeMb + "MB" : string.Empty)
                        + " " + Quote(archivePath) + " " + names,
                        cancellationToken);
                    return;
                case ArchiveTool.Bandizip:
                    // This tool gets no level or split switches. Its format is 7z, tgz or, for any
                    // other type, zip.
                    Run(archiver, sourceDirectory,
                        "c -y -fmt:" + (type == ArchiveType.SevenZ ? "7z" : type == ArchiveType.TarGz ? "tgz" : "zip") + " " + Quote(archivePath) + " " + names,
                        cancellationToken);
                    return;
                case ArchiveTool.PowerArchiver:
                    Run(archiver, sourceDirectory,
                        "-a -r -p"
                        + GetLevel(archiver, settings, " -c9", " -c5", " -c1")
                        + (splitSizeMb > 0 ? " -s" + splitSizeMb + "m" : string.Empty)
                        + " " + Quote(archivePath) + " " + names,
                        cancellationToken);
                    return;
                case ArchiveTool.MakeCab:
                    string directivePath = Path.Combine(workDirectory, Path.GetFileName(archivePath) + ".ddf");
                    // MaxDiskSize=0 puts everything in one cabinet, so split settings do not
                    // apply. The report and inf outputs are sent to NUL so no extra files are
                    // produced.
                    var directive = new StringBuilder()
                        .AppendLine(".OPTION EXPLICIT")
                        .AppendLine(".Set CabinetNameTemplate=" + Quote(Path.GetFileName(archivePath)))
                        .AppendLine(".Set DiskDirectoryTemplate=" + Quote(Path.GetDirectoryName(archivePath)))
                        .AppendLine(".Set MaxDiskSize=0")
                        .AppendLine(".Set Cabinet=on")
                        .AppendLine(".Set Compress=on")
                        .AppendLine(".Set RptFileName=NUL")
                        .AppendLine(".Set InfFileName=NUL");
                    foreach (FileInfo file in files)
                    {
                        // DestinationDir reproduces each file's folder, relative to the bucket,
                        // inside the cabinet.
                        directive.AppendLine(".Set DestinationDir=" + Quote(Path.GetDirectoryName(GetRelativePath(sourceDirectory, file.FullName))));
                        directive.AppendLine(Quote(file.FullName));
                    }

                    File.WriteAllText(directivePath, directive.ToString(), Encoding.Default);
                    Run(archiver, sourceDirectory, "/F " + Quote(directivePath), cancellationToken);
                    return;
                default:
                    // Any tool value without a case above ends here with NotSupportedException.
                    throw new NotSupportedException("Архиватор не поддерживается: " + archiver.DisplayName);
            }
        }

        /// <summary>
        /// Low maps to Fastest; High and Standard both map to Optimal. Every directory, including
        /// empty ones, gets an explicit entry ending in "/", and paths use forward slashes as ZIP
        /// expects.
        /// </summary>
        private static void CreateZip(string sourceDirectory, List<string> entries, string archivePath, CompressionLevel compression, CancellationToken cancellationToken)
        {
            var level = compression == CompressionLevel.Low
                ? System.IO.Compression.CompressionLevel.Fastest
                : System.IO.Compression.CompressionLevel.Optimal;
            using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    bool isDirectory = Directory.Exists(entry);
                    IEnumerable<string> directories = isDirectory ? new[] { entry }.Concat(SafeFileScanner.GetDirectories(entry)) : new string[0];
                    foreach (string directory in directories)
                    {
                        archive.CreateEntry(GetRelativePath(sourceDirectory, directory).Replace('\\', '/') + "/");
                    }

                    foreach (string file in isDirectory ? SafeFileScanner.GetFiles(entry) : new[] { entry })
                    {
                        // Cancellation is checked between files, so a file already being
                        // compressed finishes first.
                        cancellationToken.ThrowIfCancellationRequested();
                        archive.CreateEntryFromFile(file, GetRelativePath(sourceDirectory, file).Replace('\\', '/'), level);
                    }
                }
            }
        }

        /// <summary>
        /// Picks one of three tool-specific switches. Any level other than High or Low gets the
        /// standard switch, and tools without compression support get none.
        /// </summary>
        private static string GetLevel(ArchiverInfo archiver, ArchiveSettings settings, string high, string standard, string low)
        {
            if (!archiver.SupportsCompression)
            {
                return string.Empty;
            }

            return settings.Compression == CompressionLevel.High ? high : settings.Compression == CompressionLevel.Low ? low : standard;
        }

        /// <summary>
        /// Returns MB per volume, where 0 means no split. ByParts divides the total size by the
        /// part count and rounds up, with a minimum of 1: 250 MiB over 3 parts is 83.3, which gives
        /// 84.
        /// </summary>
        private static int GetSplitSizeMb(ArchiverInfo archiver, ArchiveSettings settings, List<FileInfo> files)
        {
            if (!archiver.SupportsSplit)
            {
                return 0;
            }

            switch (settings.SplitMode)
            {
                case SplitMode.BySize:
                    return settings.SplitSizeMb;
                case SplitMode.ByParts:
                    long total = files.Sum(file => file.Length);
                    return Math.Max(1, (int)Math.Ceiling(total / (double)settings.SplitParts / (1024 * 1024)));
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Hidden mode starts the tool without the shell and without a window; other modes use the
        /// shell with a minimized window. WaitForExit blocks the worker thread. A cancellation
        /// kills the process, and the check after the wait then raises OperationCanceledException
        /// instead of an exit-code error.
        /// </summary>
        private static void Run(ArchiverInfo archiver, string workingDirectory, string arguments, CancellationToken cancellationToken)
        {
            bool hidden = archiver.WindowMode == ArchiveProcessWindowMode.Hidden;
            var startInfo = new ProcessStartInfo(archiver.ExecutablePath, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = !hidden,
                CreateNoWindow = hidden,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Minimized
            };
            using (Process process = Process.Start(startInfo))
            using (cancellationToken.Register(() => Kill(process)))
            {
                process.WaitForExit();
                cancellationToken.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{archiver.DisplayName} завершился с кодом {process.ExitCode}.");
                }
            }
        }

        /// <summary>
        /// Process.Kill throws InvalidOperationException when the process has already exited; that
        /// case is ignored.
        /// </summary>
        private static void Kill(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// A null progress sink is allowed and simply receives nothing.
        /// </summary>
        private static void Report(IProgress<OperationProgress> progress, BucketOperationKind operation, int percent, string message)
        {
            progress?.Report(OperationProgress.Create(operation, percent, message));
        }

        /// <summary>
        /// Expects path to begin with directory and removes that prefix by length plus any leading
        /// separators. "C:\B" and "C:\B\sub\a.txt" give "sub\a.txt".
        /// </summary>
        private static string GetRelativePath(string directory, string path)
        {
            return path.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Adds surrounding double quotes only; the value is not escaped.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
