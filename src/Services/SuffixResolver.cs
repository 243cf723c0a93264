/*
 * Expands suffix templates by replacing each *TOKEN* with text taken from a SuffixContext: date
 * and time parts, time zone, file name and extension, bucket name, file type, version numbers,
 * random text, counters, and machine or user name. FindPrimaryFile and ResolveFileType derive
 * context values from a set of files. Tokens are matched case-sensitively, and an unknown token
 * resolves to an empty string.
 */
namespace ZENBEVIK.Ingest.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZENBEVIK.Ingest.Models;

public sealed class SuffixResolver
{
    /// <summary>
    /// A token is one or more ASCII letters or digits between asterisks. In *YYYY**MM* each pair
    /// matches separately, giving YYYY and MM.
    /// </summary>
    private static readonly Regex TokenRegex = new("\\*([A-Za-z0-9]+)\\*", RegexOptions.Compiled);
    /// <summary>
    /// The 32 characters divide 256 evenly, so the byte-modulo mapping in CreateRandomText gives
    /// each character an equal chance.
    /// </summary>
    private static readonly char[] RandomAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    public string Resolve(string template, SuffixContext context)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        // Text outside tokens is kept as is, so -*NAME* with the primary file report.txt gives
        // -report.
        return TokenRegex.Replace(template, match => ResolveToken(match.Groups[1].Value, context));
    }

    private static string ResolveToken(string token, SuffixContext context)
    {
        var now = context.Now;
        var culture = CultureInfo.CurrentCulture;
        // Version data is read here for every token, though only DESC uses it.
        var version = context.VersionFile is null ? null : FileVersionInfo.GetVersionInfo(context.VersionFile.FullName);
        var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

        // Case matters: MM is the month and mm the minute, and DD is the day while dd is the
        // shortest day name. Y gives the same four digits as YYYY. DDD pads the day of the year to
        // three digits, so day 5 gives 005, and h maps hour 0 to 12 and hour 13 to 1.
        return token switch
        {
            "YYYY" => now.ToString("yyyy", culture),
            "YY" => now.ToString("yy", culture),
            "Y" => now.ToString("yyyy", culture),
            "MMMM" => now.ToString("MMMM", culture),
            "MMM" => now.ToString("MMM", culture),
            "MM" => now.ToString("MM", culture),
            "M" => now.Month.ToString(culture),
            "DDD" => now.DayOfYear.ToString("000", culture),
            "DD" => now.ToString("dd", culture),
            "D" => now.Day.ToString(culture),
            "dddd" => now.ToString("dddd", culture),
            "ddd" => now.ToString("ddd", culture),
            "dd" => GetMinimalDayName(now, culture),
            "WW" => GetIsoWeek(now).ToString("00", culture),
            "W" => GetIsoWeek(now).ToString(culture),
            "E" => GetIsoDay(now).ToString(culture),
            "HH" => now.ToString("HH", culture),
            "H" => now.Hour.ToString(culture),
            "hh" => now.ToString("hh", culture),
            "h" => (now.Hour % 12 == 0 ? 12 : now.Hour % 12).ToString(culture),
            "mm" => now.ToString("mm", culture),
            "m" => now.Minute.ToString(culture),
            "SS" => now.ToString("ss", culture),
            "S" => now.Second.ToString(culture),
            "A" => now.ToString("tt", culture).ToUpperInvariant(),
            "a" => now.ToString("tt", culture).ToLowerInvariant(),
            "ZZ" => FormatOffset(TimeZoneInfo.Local.GetUtcOffset(now), withColon: false),
            "Z" => FormatOffset(TimeZoneInfo.Local.GetUtcOffset(now), withColon: true),
            "TZ" => TimeZoneInfo.Local.StandardName,
            "NAME" => context.PrimaryFile is null ? string.Empty : Path.GetFileNameWithoutExtension(context.PrimaryFile.Name),
            "EXT" => context.PrimaryFile is null ? string.Empty : context.PrimaryFile.Extension.TrimStart('.'),
            "TAG" => context.Bucket.Name,
            "TYPE" => context.FileType ?? "any",
            "DESC" => version?.FileDescription ?? string.Empty,
            "VER" => $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}",
            "REV" => assemblyVersion.Revision.ToString(culture),
            "BUILD" => assemblyVersion.Build.ToString(culture),
            "RND4" => CreateRandomText(4),
            "RND8" => CreateRandomText(8),
            "N" => context.Sequence.ToString(culture),
            "NN" => context.Sequence.ToString("00", culture),
            "NNN" => context.Sequence.ToString("000", culture),
            "PART" => context.Part.ToString(culture),
            "TOTAL" => context.Total.ToString(culture),
            "HOST" => Environment.MachineName,
            "USER" => Environment.UserName,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns the file when there is exactly one; among several files it returns the only .exe. No
    /// files, no exe or several exes return null.
    /// </summary>
    public static FileInfo? FindPrimaryFile(IEnumerable<FileInfo> files)
    {
        // A null sequence is treated as empty and so returns null.
        var list = files is null ? [] : files.ToList();
        if (list.Count == 1)
        {
            return list[0];
        }

        var exe = list.Where(f => string.Equals(f.Extension, ".exe", StringComparison.OrdinalIgnoreCase)).ToList();
        return exe.Count == 1 ? exe[0] : null;
    }

    public static string ResolveFileType(IEnumerable<FileInfo> files)
    {
        // All files must map to one category: png and jpg give image, png and txt give any, and an
        // empty set also gives any.
        var types = (files ?? Enumerable.Empty<FileInfo>())
            .Select(f => MapExtensionToType(f.Extension))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return types.Count == 1 ? types[0] : "any";
    }

    private static string MapExtensionToType(string extension)
    {
        // Matching uses the lowercased extension without its dot, so .JPG counts as image, and
        // unlisted extensions map to any.
        var ext = (extension ?? string.Empty).TrimStart('.').ToLowerInvariant();
        if (new[] { "png", "jpg", "jpeg", "bmp", "gif", "ico", "webp", "tif", "tiff" }.Contains(ext)) return "image";
        if (new[] { "wav", "mp3", "flac", "aac", "ogg", "wma", "m4a" }.Contains(ext)) return "sound";
        if (new[] { "mp4", "mkv", "avi", "mov", "wmv", "webm" }.Contains(ext)) return "video";
        if (new[] { "txt", "md", "csv", "json", "xml", "yml", "yaml", "log" }.Contains(ext)) return "text";
        if (new[] { "zip", "7z", "rar", "cab", "tar", "gz", "bz2", "xz" }.Contains(ext)) return "archive";
        if (new[] { "exe", "dll", "bin", "dat" }.Contains(ext)) return "binary";
        if (new[] { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pdf" }.Contains(ext)) return "document";
        return "any";
    }

    private static int GetIsoWeek(DateTime date)
    {
        // Moving Monday to Wednesday forward by three days makes GetWeekOfYear agree with ISO
        // 8601. A Monday that is the last day of a year lands in the next year and gets week 1
        // instead of 53.
        var day = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(date);
        if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
        {
            date = date.AddDays(3);
        }

        return CultureInfo.InvariantCulture.Calendar
            .GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
    }

    private static int GetIsoDay(DateTime date)
    {
        // DayOfWeek counts Sunday as 0, while ISO numbers the days Monday 1 to Sunday 7.
        return date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
    }

    private static string GetMinimalDayName(DateTime date, CultureInfo culture)
    {
        // ShortestDayNames starts with Sunday, matching the DayOfWeek index.
        return culture.DateTimeFormat.ShortestDayNames[(int)date.DayOfWeek];
    }

    private static string FormatOffset(TimeSpan offset, bool withColon)
    {
        // Duration strips the sign so that hours and minutes print as positive numbers: minus five
        // and a half hours gives -05:30 or -0530.
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var absolute = offset.Duration();
        return withColon
            ? sign + absolute.Hours.ToString("00") + ":" + absolute.Minutes.ToString("00")
            : sign + absolute.Hours.ToString("00") + absolute.Minutes.ToString("00");
    }

    private static string CreateRandomText(int length)
    {
        var data = new byte[length];
        using (var generator = RandomNumberGenerator.Create())
        {
            generator.GetBytes(data);
        }

        var builder = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            builder.Append(RandomAlphabet[data[i] % RandomAlphabet.Length]);
        }

        return builder.ToString();
    }
}
