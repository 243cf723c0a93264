/*
 * Finds the bundled documentation only for an installer-based setup. It reads a JSON marker next
 * to the program and returns the documentation path when the marker names the expected type and
 * file and that file begins with the expected signature. A missing piece, or an I/O, access or
 * parse error, yields null rather than an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ZENBEVIK.Ingest.Services
{
    public static class InstallationLayout
    {
        public const string MarkerFileName = "installation.json";
        public const string DocumentationFileName = "README.pdf";

        /// <summary>
        /// Returns null for a blank base directory, a missing or unparsable marker, a type other
        /// than "installer", a documentation entry other than README.pdf (both compared
        /// case-sensitively), or a file that fails HasPdfSignature. Exception types outside the
        /// filter still propagate.
        /// </summary>
        public static string GetDocumentationPath(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                return null;
            }

            try
            {
                string markerPath = Path.Combine(baseDirectory, MarkerFileName);
                if (!File.Exists(markerPath))
                {
                    return null;
                }

                InstallationMarker marker;
                var serializer = new DataContractJsonSerializer(typeof(InstallationMarker));
                using (FileStream stream = File.OpenRead(markerPath))
                {
                    marker = serializer.ReadObject(stream) as InstallationMarker;
                }

                if (marker == null
                    || !string.Equals(marker.InstallationType, "installer", StringComparison.Ordinal)
                    || !string.Equals(marker.Documentation, DocumentationFileName, StringComparison.Ordinal))
                {
                    return null;
                }

                string path = Path.Combine(baseDirectory, DocumentationFileName);
                return HasPdfSignature(path) ? path : null;
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException || exception is SerializationException || exception is System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the first five bytes with a fixed signature; a file shorter than five bytes, or
        /// a single read that returns fewer, gives false.
        /// </summary>
        private static bool HasPdfSignature(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] prefix = new byte[5];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(prefix, 0, prefix.Length) != prefix.Length)
                {
                    return false;
                }
            }

            return prefix[0] == 0x25
                && prefix[1] == 0x50
                && prefix[2] == 0x44
                && prefix[3] == 0x46
                && prefix[4] == 0x2d;
        }

        [DataContract]
        private sealed class InstallationMarker
        {
            /// <summary>
            /// IsRequired makes a marker that lacks either field fail with SerializationException,
            /// which GetDocumentationPath turns into null.
            /// </summary>
            [DataMember(Name = "installationType", IsRequired = true)]
            public string InstallationType { get; set; }

            [DataMember(Name = "documentation", IsRequired = true)]
            public string Documentation { get; set; }
        }
    }
}
