/*
 * Declares how archiver process windows are shown and which operation a bucket runs.
 */
namespace ZENBEVIK.Ingest.Services;

using ZENBEVIK.Ingest.Models;

public enum ArchiveProcessWindowMode
{
    Hidden,
    Minimized
}

public enum BucketOperationKind
{
    None,
    Copy,
    Archive,
    Export,
    Hash,
    Remove
}
