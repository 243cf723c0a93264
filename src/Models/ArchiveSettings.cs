/*
 * Describes how one bucket archives its files: the archiver and format, compression, splitting,
 * the hashes to compute, the name suffix and what happens to the archive and its source
 * afterwards. CreateDefault gives a ready setup, while Normalize fills nulls and Undefined values
 * and clamps the split numbers so later code can rely on them.
 */
namespace ZENBEVIK.Ingest.Models;

using System.Collections.Generic;
using System.Runtime.Serialization;

[DataContract]
public sealed class ArchiveSettings
{
    /// <summary>
    /// Tokens between asterisks are expanded by SuffixResolver: a dash, a four-digit year, a
    /// two-digit month and day, another dash, then a two-digit hour, minute and second.
    /// </summary>
    public const string DefaultSuffixTemplate = "-*YYYY**MM**DD*-*HH**mm**SS*";

    /// <summary>
    /// The constructor only creates the hash list and leaves every other member at zero, false or
    /// null, so CreateDefault or Normalize is needed for usable values.
    /// </summary>
    public ArchiveSettings()
    {
        Hashes = new List<HashAlgorithmKind>();
    }

    [DataMember(Order = 1)]
    public bool Enabled { get; set; }

    [DataMember(Order = 2)]
    public string SuffixTemplate { get; set; }

    [DataMember(Order = 3)]
    public CompressionLevel Compression { get; set; }

    [DataMember(Order = 4)]
    public SplitMode SplitMode { get; set; }

    [DataMember(Order = 5)]
    public int SplitSizeMb { get; set; }

    [DataMember(Order = 6)]
    public int SplitParts { get; set; }

    [DataMember(Order = 7)]
    public List<HashAlgorithmKind> Hashes { get; set; }

    [DataMember(Order = 8)]
    public bool MoveArchive { get; set; }

    [DataMember(Order = 9)]
    public string MoveArchivePath { get; set; }

    [DataMember(Order = 10)]
    public bool DeleteSourceAfterArchive { get; set; }

    [DataMember(Order = 11)]
    public bool PerFileArchive { get; set; }

    [DataMember(Order = 12)]
    public ArchiveTool Archiver { get; set; }

    [DataMember(Order = 13)]
    public ArchiveType ArchiveType { get; set; }

    [DataMember(Order = 14)]
    public PerFileArchiveNameMode PerFileNameMode { get; set; }

    [DataMember(Order = 15)]
    public bool ReplaceHashExtension { get; set; }

    public static ArchiveSettings CreateDefault()
    {
        return new ArchiveSettings
        {
            Enabled = true,
            SuffixTemplate = DefaultSuffixTemplate,
            Archiver = ArchiveTool.WindowsZip,
            ArchiveType = ArchiveType.Zip,
            Compression = CompressionLevel.Standard,
            SplitMode = SplitMode.None,
            SplitSizeMb = 100,
            SplitParts = 2,
            Hashes = new List<HashAlgorithmKind> { HashAlgorithmKind.Md5, HashAlgorithmKind.Sha1, HashAlgorithmKind.Crc32 },
            PerFileNameMode = PerFileArchiveNameMode.BucketAndFileName,
            MoveArchivePath = string.Empty
        };
    }

    public void Normalize()
    {
        SuffixTemplate ??= string.Empty;
        if (ArchiveType == ArchiveType.Undefined) ArchiveType = ArchiveType.Zip;
        if (Archiver == ArchiveTool.Undefined) Archiver = ArchiveTool.WindowsZip;
        if (PerFileNameMode == PerFileArchiveNameMode.Undefined) PerFileNameMode = PerFileArchiveNameMode.BucketAndFileName;
        MoveArchivePath ??= string.Empty;
        Hashes ??= new List<HashAlgorithmKind>();
        // Clamps to the smallest meaningful split, so 0 MB becomes 1 and a single part becomes 2.
        if (SplitSizeMb < 1) SplitSizeMb = 1;
        if (SplitParts < 2) SplitParts = 2;
    }
}
