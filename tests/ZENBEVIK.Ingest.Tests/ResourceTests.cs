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
    }
}
