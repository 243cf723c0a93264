/*
 * Declares the choices an archive setup can hold: the archiver program, archive format,
 * compression level, hash algorithms, per-file naming and splitting mode.
 */
namespace ZENBEVIK.Ingest.Models;

public enum ArchiveTool
{
    /// <summary>
    /// Undefined is the zero default that ArchiveSettings.Normalize swaps for WindowsZip here, for
    /// Zip in ArchiveType and for BucketAndFileName in the naming mode.
    /// </summary>
    Undefined = 0,
    WindowsZip = 1,
    WinRar = 2,
    SevenZip = 3,
    WinZip = 4,
    Bandizip = 5,
    PeaZip = 6,
    NanaZip = 7,
    PowerArchiver = 8,
    AshampooZip = 9,
    MakeCab = 10
}

public enum ArchiveType
{
    Undefined = 0,
    Zip = 1,
    SevenZ = 2,
    Rar = 3,
    Rar5 = 4,
    Zipx = 5,
    Pea = 6,
    Pa = 7,
    Cab = 8,
    TarGz = 9
}

public enum CompressionLevel
{
    High = 0,
    Standard = 1,
    Low = 2
}

public enum HashAlgorithmKind
{
    Crc32 = 0,
    Crc64 = 1,
    Md5 = 2,
    Sha1 = 3,
    Sha256 = 4,
    Sha512 = 5
}

public enum PerFileArchiveNameMode
{
    Undefined = 0,
    BucketAndFileName = 1,
    FileNameOnly = 2
}

public enum SplitMode
{
    None = 0,
    BySize = 1,
    ByParts = 2
}
