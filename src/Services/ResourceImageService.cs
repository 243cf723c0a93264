/*
 * Loads icons as frozen WPF images from three sources: images embedded under fixed resource
 * prefixes, user files in an images folder beside the program, and arbitrary paths. A bucket icon
 * is stored as a string that is either a "standard:" reference to an embedded image or a file
 * path, and LoadBucketIcon resolves it through a fallback chain that ends at the default embedded
 * icon. Each loader returns null instead of throwing when an image is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZENBEVIK.Ingest.Services
{
    public static class ResourceImageService
    {
        public const string DefaultBucketIconName = "poke.ico";

        private const string StandardIconPrefix = "ZENBEVIK.Ingest.Resources.StandardImages.";
        private const string OperationIconPrefix = "ZENBEVIK.Ingest.Resources.OperationIcons.";
        private const string StandardReferencePrefix = "standard:";
        private static readonly string[] SupportedExtensions = { ".ico", ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        public static string GetUserImagesDirectory(string baseDirectory)
        {
            return Path.Combine(baseDirectory, "images");
        }

        /// <summary>
        /// Lists embedded names under the standard prefix with the prefix removed, keeps only
        /// supported extensions, and sorts them case-insensitively in the current culture.
        /// </summary>
        public static IReadOnlyList<string> GetStandardIconNames()
        {
            return Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .Where(name => name.StartsWith(StandardIconPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(name => name.Substring(StandardIconPrefix.Length))
                .Where(IsSupportedImageName)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static string CreateStandardIconReference(string fileName)
        {
            return StandardReferencePrefix + fileName;
        }

        public static bool IsStandardIconReference(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.StartsWith(StandardReferencePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries, in order, the selected icon, the embedded default by name, and the first standard
        /// icon alphabetically; returns null when no standard icons are embedded.
        /// </summary>
        public static ImageSource LoadBucketIcon(string baseDirectory, string iconPath, int decodeSize)
        {
            ImageSource selected = LoadSelectedIcon(baseDirectory, iconPath, decodeSize);
            if (selected != null)
            {
                return selected;
            }

            string defaultIcon = GetStandardIconNames().FirstOrDefault(name => string.Equals(name, DefaultBucketIconName, StringComparison.OrdinalIgnoreCase))
                ?? GetStandardIconNames().FirstOrDefault();
            return string.IsNullOrWhiteSpace(defaultIcon) ? null : LoadStandardIcon(defaultIcon, decodeSize);
        }

        public static ImageSource LoadOperationIcon(BucketOperationKind operation, int decodeSize)
        {
            string file;
            switch (operation)
            {
                case BucketOperationKind.Copy: file = "op_copy.ico"; break;
                case BucketOperationKind.Archive: file = "op_archive.ico"; break;
                case BucketOperationKind.Export: file = "op_export.ico"; break;
                case BucketOperationKind.Hash: file = "op_hash.ico"; break;
                case BucketOperationKind.Remove: file = "op_remove.ico"; break;
                // Kinds without an icon get null rather than a placeholder.
                default: return null;
            }
            return LoadEmbeddedImage(OperationIconPrefix + file, decodeSize);
        }

        public static ImageSource LoadStandardIcon(string fileName, int decodeSize)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            string resourceName = FindStandardResource(fileName);
            return string.IsNullOrWhiteSpace(resourceName) ? null : LoadEmbeddedImage(resourceName, decodeSize);
        }

        /// <summary>
        /// OnLoad reads the file fully during loading so it is not kept open, and freezing lets
        /// other threads use the result. Both sides are set to decodeSize, so a non-square image is
        /// decoded to a square. A relative path makes the Uri constructor throw, which is caught
        /// and returned as null.
        /// </summary>
        public static ImageSource LoadFileImage(string path, int decodeSize)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeSize > 0)
                {
                    image.DecodePixelWidth = decodeSize;
                    image.DecodePixelHeight = decodeSize;
                }
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns top-level files with supported extensions, ordered by file name, or an empty
        /// sequence when the folder does not exist.
        /// </summary>
        public static IEnumerable<string> FindUserImages(string baseDirectory)
        {
            string directory = GetUserImagesDirectory(baseDirectory);
            if (!Directory.Exists(directory))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedImageName)
                .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A "standard:" value resolves only to an embedded image. Any other value is tried as a
        /// path, then as a file name in the user images folder, then as an embedded name. Example:
        /// a missing D:\old\cam.png leads to base\images\cam.png, then to the embedded cam.png.
        /// Blank input gives null.
        /// </summary>
        private static ImageSource LoadSelectedIcon(string baseDirectory, string iconPath, int decodeSize)
        {
            if (IsStandardIconReference(iconPath))
            {
                return LoadStandardIcon(iconPath.Substring(StandardReferencePrefix.Length), decodeSize);
            }

            ImageSource explicitImage = LoadFileImage(iconPath, decodeSize);
            if (explicitImage != null)
            {
                return explicitImage;
            }

            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                string fileName = Path.GetFileName(iconPath);
                ImageSource userImage = LoadFileImage(Path.Combine(GetUserImagesDirectory(baseDirectory), fileName), decodeSize);
                return userImage ?? LoadStandardIcon(fileName, decodeSize);
            }
            return null;
        }

        /// <summary>
        /// Matches the part after the prefix exactly, ignoring case; returns null when nothing
        /// matches.
        /// </summary>
        private static string FindStandardResource(string fileName)
        {
            return Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .FirstOrDefault(name => name.StartsWith(StandardIconPrefix, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(name.Substring(StandardIconPrefix.Length), fileName, StringComparison.OrdinalIgnoreCase));
        }

        private static ImageSource LoadEmbeddedImage(string resourceName, int decodeSize)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // OnLoad decodes the whole image now, so the frame stays usable after the
                    // stream is disposed below.
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (decoder.Frames.Count == 0)
                    {
                        return null;
                    }

                    BitmapSource frame = decoder.Frames[0];
                    // Only shrinks, keeping the aspect ratio. Example: a 256×128 frame with
                    // decodeSize 64 gets scale min(0.25, 0.5) = 0.25 and becomes 64×32; a 32×32
                    // frame is returned unchanged.
                    if (decodeSize > 0 && (frame.PixelWidth > decodeSize || frame.PixelHeight > decodeSize))
                    {
                        double scale = Math.Min(decodeSize / (double)frame.PixelWidth, decodeSize / (double)frame.PixelHeight);
                        var transformed = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                        transformed.Freeze();
                        return transformed;
                    }

                    if (frame.CanFreeze)
                    {
                        frame.Freeze();
                    }
                    return frame;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The extension check ignores case, so photo.JPG counts.
        /// </summary>
        private static bool IsSupportedImageName(string path)
        {
            string extension = Path.GetExtension(path);
            return SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }
    }
}
