/*
 * Checks that the icons the program expects are embedded as manifest resources. The names are the
 * default namespace plus the folder path with dots, then the file name. The second test parses the
 * default bucket icon's first image to confirm that it is not fully transparent.
 */
using System;
using System.IO;
using Xunit;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void StandardImagesHoldPokeAndOperationIconsAreEmbedded()
        {
            Assert.Contains(ResourceImageService.DefaultBucketIconName, ResourceImageService.GetStandardIconNames());

            var assembly = typeof(ResourceImageService).Assembly;
            foreach (string name in new[] { "op_copy.ico", "op_archive.ico", "op_export.ico", "op_hash.ico", "op_remove.ico" })
            {
                using (var stream = assembly.GetManifestResourceStream("ZENBEVIK.Ingest.Resources.OperationIcons." + name))
                {
                    Assert.NotNull(stream);
                }
            }
        }

        [Fact]
        public void PokeIconHasOpaquePixels()
        {
            var assembly = typeof(ResourceImageService).Assembly;
            using (var stream = assembly.GetManifestResourceStream("ZENBEVIK.Ingest.Resources.StandardImages." + ResourceImageService.DefaultBucketIconName))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                byte[] ico = memory.ToArray();
                // Offset 18 is the image-data offset field of the first entry in the ICO directory
                // (6-byte header plus 12 bytes into the 16-byte entry). This assumes the first
                // image is stored as a bitmap, not as PNG.
                int image = BitConverter.ToInt32(ico, 18);
                int headerSize = BitConverter.ToInt32(ico, image);
                int width = BitConverter.ToInt32(ico, image + 4);
                // An ICO bitmap header gives twice the real height, because the colour rows are
                // followed by an AND mask of the same height.
                int height = BitConverter.ToInt32(ico, image + 8) / 2;
                // 32 bits per pixel means BGRA pixels with an alpha byte, which the loop below
                // reads at offset 3 of each pixel.
                Assert.Equal(32, BitConverter.ToInt16(ico, image + 14));

                int pixels = image + headerSize;
                bool opaque = false;
                for (int i = 0; i < width * height; i++)
                {
                    // One pixel with alpha 0xFF is enough. The loop covers exactly width × height
                    // pixels, so it never reads into the AND mask.
                    opaque |= ico[pixels + i * 4 + 3] == 0xFF;
                }
                Assert.True(opaque);
            }
        }
    }
}
