/*
 * Holds the top-level application settings as a serializable data contract: a settings version,
 * auto-start and taskbar flags, the image picker size and the bucket list. Normalize repairs
 * out-of-range or missing values and then normalizes each bucket in list order.
 */
namespace ZENBEVIK.Ingest.Models;

using System.Collections.Generic;
using System.Runtime.Serialization;
using ZENBEVIK.Ingest.Services;

[DataContract]
public sealed class AppSettings
{
    public const int CurrentSettingsVersion = 3;

    public AppSettings()
    {
        SettingsVersion = CurrentSettingsVersion;
        Buckets = new List<BucketSettings>();
    }

    [DataMember(Order = 0)]
    public int SettingsVersion { get; set; }

    [DataMember(Order = 1)]
    public bool AutoStart { get; set; }

    [DataMember(Order = 2)]
    public List<BucketSettings> Buckets { get; set; }

    [DataMember(Order = 3)]
    public bool ShowBucketWindowsInTaskbar { get; set; }

    [DataMember(Order = 4)]
    public double ImagePickerWidth { get; set; }

    [DataMember(Order = 5)]
    public double ImagePickerHeight { get; set; }

    public static AppSettings CreateDefault()
    {
        return new AppSettings();
    }

    public void Normalize()
    {
        // Sizes below the minimums are reset rather than clamped, so a width of 0 becomes 720 and
        // a height of 200 becomes 460.
        if (ImagePickerWidth < 300) ImagePickerWidth = 720;
        if (ImagePickerHeight < 220) ImagePickerHeight = 460;
        Buckets ??= new List<BucketSettings>();

        foreach (var bucket in Buckets)
        {
            bucket.Normalize();
        }
    }
}
