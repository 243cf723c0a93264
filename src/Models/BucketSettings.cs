/*
 * Stores one bucket: its identity, name, folder path, icon, window visibility and position, Send
 * To exclusion and its archive settings. Normalize restores blank or missing values and then
 * normalizes the archive settings.
 */
namespace ZENBEVIK.Ingest.Models;

using System;
using System.Runtime.Serialization;
using ZENBEVIK.Ingest.Services;

[DataContract]
public sealed class BucketSettings
{
    public BucketSettings()
    {
        // The N format gives 32 hex digits without hyphens.
        Id = Guid.NewGuid().ToString("N");
        Name = "ZENBEVIK-Ingest";
        Path = string.Empty;
        IconPath = ResourceImageService.CreateStandardIconReference(ResourceImageService.DefaultBucketIconName);
        IsVisible = false;
        Archive = ArchiveSettings.CreateDefault();
    }

    [DataMember(Order = 1)]
    public string Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string Path { get; set; }

    [DataMember(Order = 4)]
    public string IconPath { get; set; }

    [DataMember(Order = 5)]
    public bool IsVisible { get; set; }

    [DataMember(Order = 6)]
    public double Left { get; set; }

    [DataMember(Order = 7)]
    public double Top { get; set; }

    [DataMember(Order = 8)]
    public bool HasPosition { get; set; }

    [DataMember(Order = 9)]
    public bool ExcludeFromSendTo { get; set; }

    [DataMember(Order = 10)]
    public ArchiveSettings Archive { get; set; }

    public void Normalize()
    {
        // A blank Id or Name is replaced, not just a null one, so whitespace-only values also get
        // a fresh GUID or the default name. Archive is created if missing before its own Normalize
        // runs.
        if (string.IsNullOrWhiteSpace(Id)) Id = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(Name)) Name = "ZENBEVIK-Ingest";
        Path ??= string.Empty;
        IconPath ??= string.Empty;
        Archive ??= ArchiveSettings.CreateDefault();
        Archive.Normalize();
    }
}
