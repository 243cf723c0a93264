/*
 * Tests the static FileOperations helpers against real temporary folders: copying dropped files
 * and folders into a bucket, and clearing a bucket except for preserved paths.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.Tests
{
    public class FileOperationsTests
    {
        [Fact]
        public void DroppedFilesAndFoldersAreCopiedAndClashingNamesGetFreeOnes()
        {
            using (var source = new TempDirectory())
            using (var bucket = new TempDirectory())
            {
                string file = source.Write("a.txt", "new");
                source.Write(Path.Combine("dir", "sub", "c.txt"), "inner");
                source.Write(Path.Combine("dir", "b.txt"), "b");
                bucket.Write("a.txt", "old");

                // The count returned is the number of top-level paths copied (one file and one
                // folder), not the number of files inside them.
                int copied = FileOperations.CopyPathsToDirectory(new[] { file, Path.Combine(source.Path, "dir") }, bucket.Path);

                Assert.Equal(2, copied);
                // An existing file with the same name is left untouched, and the incoming copy
                // takes the first free name, "a (1).txt".
                Assert.Equal("old", File.ReadAllText(Path.Combine(bucket.Path, "a.txt")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(bucket.Path, "a (1).txt")));
                // A folder is copied recursively with its structure, and nothing clashed there, so
                // its name is kept.
                Assert.Equal("inner", File.ReadAllText(Path.Combine(bucket.Path, "dir", "sub", "c.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(bucket.Path, "dir", "b.txt")));
            }
        }

        [Fact]
        public void ClearingABucketKeepsOnlyThePreservedFiles()
        {
            using (var bucket = new TempDirectory())
            {
                string archive = bucket.Write("box.zip", "zip");
                string hash = bucket.Write(Path.Combine("out", "box.zip.md5"), "md5");
                bucket.Write("a.txt", "a");
                bucket.Write(Path.Combine("out", "b.txt"), "b");
                bucket.Write(Path.Combine("dir", "c.txt"), "c");
                string kept = bucket.Write(Path.Combine("keep", "d.txt"), "d");

                // The preserved list can name files deep inside subfolders and whole folders. Here
                // it keeps box.zip, out/box.zip.md5 and the keep folder.
                FileOperations.ClearDirectoryToRecycleBin(bucket.Path, new[] { archive, hash, Path.GetDirectoryName(kept) });

                var left = Directory.GetFileSystemEntries(bucket.Path, "*", SearchOption.AllDirectories).OrderBy(p => p).ToArray();
                // "out" survives only as the parent of a preserved file, while its b.txt is
                // removed. "keep" survives with all its contents. a.txt and the whole dir folder
                // disappear.
                Assert.Equal(new[] { archive, Path.Combine(bucket.Path, "out"), hash, Path.GetDirectoryName(kept), kept }.OrderBy(p => p), left);
            }
        }
    }
}
