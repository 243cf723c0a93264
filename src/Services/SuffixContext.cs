/*
 * Carries the inputs SuffixResolver reads for tokens: the bucket, the time, the primary and
 * version files, the file type, a sequence number, and part and total counts.
 */
namespace ZENBEVIK.Ingest.Services;

using System;
using System.IO;
using ZENBEVIK.Ingest.Models;

public sealed class SuffixContext
{
    public BucketSettings Bucket { get; set; }
    public DateTime Now { get; set; }
    public FileInfo? PrimaryFile { get; set; }
    public FileInfo? VersionFile { get; set; }
    public string? FileType { get; set; }
    public int Sequence { get; set; }
    public int Part { get; set; }
    public int Total { get; set; }
}
