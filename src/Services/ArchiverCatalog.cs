/*
 * Builds a snapshot of which archiver programs are installed and what each can do, then answers
 * lookups against it. The constructor runs Detect once, which registers every known tool through
 * Add, so availability reflects the machine only at construction time. Each Find helper probes the
 * registry and standard install folders in a fixed priority order and returns the first existing
 * executable or null. Queries sort tools by their position in the menu list, so "first available"
 * answers follow that list. The static helpers map tools and archive types to display names and
 * file extensions without touching the snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class ArchiverCatalog
    {
        /// <summary>
        /// Keyed by tool. Add writes through the indexer, so a second registration for the same
        /// tool replaces the first.
        /// </summary>
        private readonly Dictionary<ArchiveTool, ArchiverInfo> _items;

        /// <summary>
        /// Detection runs here, so the registry and file system are probed once per instance and
        /// never refreshed.
        /// </summary>
        public ArchiverCatalog()
        {
            _items = new Dictionary<ArchiveTool, ArchiverInfo>();
            Detect();
        }

        /// <summary>
        /// Order comes from GetToolOrder, so tools follow GetMenuTools and any tool missing from
        /// that list sorts after all listed ones.
        /// </summary>
        public IEnumerable<ArchiverInfo> Tools
        {
            get { return _items.Values.OrderBy(item => GetToolOrder(item.Tool)); }
        }

        public bool IsAvailable(ArchiveTool tool)
        {
            return Get(tool).Available;
        }

        public bool Supports(ArchiveTool tool, ArchiveType archiveType)
        {
            return Get(tool).Supports(archiveType);
        }

        public bool IsArchiveTypeAvailable(ArchiveType archiveType)
        {
            // True only when at least one installed tool lists the type; a tool that lists it but
            // is not available does not count.
            return Tools.Any(tool => tool.Available && tool.Supports(archiveType));
        }

        /// <summary>
        /// Tools that were never registered do not throw; they fall back to
        /// ArchiverInfo.Unavailable built with the tool and its display name.
        /// </summary>
        public ArchiverInfo Get(ArchiveTool tool)
        {
            ArchiverInfo item;
            return _items.TryGetValue(tool, out item) ? item : ArchiverInfo.Unavailable(tool, GetToolDisplayName(tool));
        }

        /// <summary>
        /// Detect registers WindowsZip as built-in and it is first in menu order, so with the
        /// current registrations the loop returns it on the first pass; the trailing return covers
        /// the case where no entry is available.
        /// </summary>
        public ArchiveTool FirstAvailable()
        {
            foreach (var tool in Tools)
            {
                if (tool.Available)
                    return tool.Tool;
            }

            return ArchiveTool.WindowsZip;
        }

        /// <summary>
        /// Returns Undefined rather than a fallback tool when nothing installed handles the type,
        /// so callers must check for it.
        /// </summary>
        public ArchiveTool FirstAvailableForType(ArchiveType archiveType)
        {
            foreach (var tool in Tools)
            {
                if (tool.Available && tool.Supports(archiveType))
                    return tool.Tool;
            }

            return ArchiveTool.Undefined;
        }

        public ArchiveType FirstSupportedType(ArchiveTool tool)
        {
            // Skips Undefined entries; if the tool lists no other type, the result is the enum's
            // default value.
            return Get(tool).SupportedTypes.FirstOrDefault(type => type != ArchiveType.Undefined);
        }

        /// <summary>
        /// This order drives Tools, FirstAvailable and FirstAvailableForType, so reordering it
        /// changes which tool is preferred.
        /// </summary>
        public static IEnumerable<ArchiveTool> GetMenuTools()
        {
            return new[]
            {
                ArchiveTool.WindowsZip,
                ArchiveTool.WinRar,
                ArchiveTool.SevenZip,
                ArchiveTool.WinZip,
                ArchiveTool.Bandizip,
                ArchiveTool.PeaZip,
                ArchiveTool.NanaZip,
                ArchiveTool.PowerArchiver,
                ArchiveTool.AshampooZip,
                ArchiveTool.MakeCab
            };
        }

        public static IEnumerable<ArchiveType> GetMenuArchiveTypes()
        {
            return new[]
            {
                ArchiveType.Zip,
                ArchiveType.SevenZ,
                ArchiveType.Rar,
                ArchiveType.Rar5,
                ArchiveType.Zipx,
                ArchiveType.Pea,
                ArchiveType.Pa,
                ArchiveType.Cab,
                ArchiveType.TarGz
            };
        }

        public static string GetToolDisplayName(ArchiveTool tool)
        {
            switch (tool)
            {
                case ArchiveTool.WindowsZip: return "Windows ZIP";
                case ArchiveTool.WinRar: return "WinRAR";
                case ArchiveTool.SevenZip: return "7-Zip";
                case ArchiveTool.WinZip: return "WinZip";
                case ArchiveTool.Bandizip: return "Bandizip";
                case ArchiveTool.PeaZip: return "PeaZip";
                case ArchiveTool.NanaZip: return "NanaZip";
                case ArchiveTool.PowerArchiver: return "PowerArchiver";
                case ArchiveTool.AshampooZip: return "Ashampoo ZIP";
                case ArchiveTool.MakeCab: return "MakeCab/Expand";
                default: return tool.ToString();
            }
        }

        public static string GetArchiveTypeDisplayName(ArchiveType archiveType)
        {
            switch (archiveType)
            {
                case ArchiveType.Zip: return "ZIP";
                case ArchiveType.SevenZ: return "7Z";
                case ArchiveType.Rar: return "RAR";
                case ArchiveType.Rar5: return "RAR5";
                case ArchiveType.Zipx: return "ZIPX";
                case ArchiveType.Pea: return "PEA";
                case ArchiveType.Pa: return "PA";
                case ArchiveType.Cab: return "CAB";
                case ArchiveType.TarGz: return "TAR.GZ";
                default: return archiveType.ToString();
            }
        }

        /// <summary>
        /// Rar and Rar5 share ".rar", so the extension alone cannot tell them apart; TarGz yields
        /// the double extension ".tar.gz", and unknown types get ".archive".
        /// </summary>
        public static string GetExtension(ArchiveType archiveType)
        {
            switch (archiveType)
            {
                case ArchiveType.Zip: return ".zip";
                case ArchiveType.SevenZ: return ".7z";
                case ArchiveType.Rar:
                case ArchiveType.Rar5: return ".rar";
                case ArchiveType.Zipx: return ".zipx";
                case ArchiveType.Pea: return ".pea";
                case ArchiveType.Pa: return ".pa";
                case ArchiveType.Cab: return ".cab";
                case ArchiveType.TarGz: return ".tar.gz";
                default: return ".archive";
            }
        }

        /// <summary>
        /// Boolean arguments are builtIn, compression, split and test support, in that order.
        /// WindowsZip is the only built-in entry, so it is available even with an empty path.
        /// AshampooZip is passed a null path and is not built-in, so it is registered but never
        /// marked available.
        /// </summary>
        private void Detect()
        {
            Add(ArchiveTool.WindowsZip, string.Empty, true, true, false, false, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip);
            // WinRAR uses the delegate overload because its window mode depends on which
            // executable FindWinRar returned.
            Add(ArchiveTool.WinRar, FindWinRar(), false, true, true, true,
                executablePath => ResolveWinRarWindowMode(executablePath),
                ArchiveType.Zip, ArchiveType.Rar, ArchiveType.Rar5);
            Add(ArchiveTool.SevenZip, FindSevenZip(), false, true, true, true, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.SevenZ, ArchiveType.TarGz);
            Add(ArchiveTool.WinZip, FindWinZip(), false, true, true, false, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.Zipx);
            Add(ArchiveTool.Bandizip, FindBandizip(), false, false, false, true, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.SevenZ, ArchiveType.TarGz);
            Add(ArchiveTool.PeaZip, FindPeaZipBackend(), false, true, true, true, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.SevenZ, ArchiveType.TarGz);
            Add(ArchiveTool.NanaZip, FindNanaZip(), false, true, true, true, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.SevenZ, ArchiveType.TarGz);
            Add(ArchiveTool.PowerArchiver, FindPowerArchiver(), false, true, true, false, ArchiveProcessWindowMode.Hidden, ArchiveType.Zip, ArchiveType.SevenZ, ArchiveType.Pa, ArchiveType.Cab, ArchiveType.TarGz);
            Add(ArchiveTool.AshampooZip, null, false, true, true, false, ArchiveProcessWindowMode.Minimized, ArchiveType.Zip, ArchiveType.SevenZ);
            Add(ArchiveTool.MakeCab, FindMakeCab(), false, false, false, true, ArchiveProcessWindowMode.Hidden, ArchiveType.Cab);
        }

        /// <summary>
        /// Availability requires either builtIn or a non-blank path that exists on disk at this
        /// moment. A null path is stored as an empty string, and Distinct drops repeated types
        /// while keeping the first occurrence order, so Zip, Zip, Rar becomes Zip, Rar.
        /// </summary>
        private void Add(
            ArchiveTool tool,
            string executablePath,
            bool builtIn,
            bool supportsCompression,
            bool supportsSplit,
            bool supportsTest,
            ArchiveProcessWindowMode windowMode,
            params ArchiveType[] supportedTypes)
        {
            _items[tool] = new ArchiverInfo
            {
                Tool = tool,
                DisplayName = GetToolDisplayName(tool),
                ExecutablePath = executablePath ?? string.Empty,
                Available = builtIn || (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath)),
                SupportsCompression = supportsCompression,
                SupportsSplit = supportsSplit,
                SupportsTest = supportsTest,
                WindowMode = windowMode,
                SupportedTypes = supportedTypes == null
                    ? new List<ArchiveType>()
                    : supportedTypes.Distinct().ToList()
            };
        }

        /// <summary>
        /// The delegate receives the raw path, which may still be null, before the other overload
        /// converts null to empty; a null delegate means Hidden.
        /// </summary>
        private void Add(
            ArchiveTool tool,
            string executablePath,
            bool builtIn,
            bool supportsCompression,
            bool supportsSplit,
            bool supportsTest,
            Func<string, ArchiveProcessWindowMode> windowMode,
            params ArchiveType[] supportedTypes)
        {
            Add(
                tool,
                executablePath,
                builtIn,
                supportsCompression,
                supportsSplit,
                supportsTest,
                windowMode == null ? ArchiveProcessWindowMode.Hidden : windowMode(executablePath),
                supportedTypes);
        }

        /// <summary>
        /// Rebuilds the menu list on every call. For example SevenZip gives 2 and MakeCab gives 9,
        /// while a tool not in the list gives int.MaxValue.
        /// </summary>
        private static int GetToolOrder(ArchiveTool tool)
        {
            var index = GetMenuTools().ToList().IndexOf(tool);
            return index >= 0 ? index : int.MaxValue;
        }

        /// <summary>
        /// The registry "Path" value is trusted only if 7z.exe really exists in it; otherwise both
        /// Program Files folders are tried, 64-bit location first.
        /// </summary>
        private static string FindSevenZip()
        {
            var registryPath = CombineIfExists(ReadRegistryValue(@"SOFTWARE\7-Zip", "Path"), "7z.exe");
            if (registryPath != null)
                return registryPath;

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "7-Zip", "7z.exe"),
                Path.Combine(programFilesX86, "7-Zip", "7z.exe"));
        }

        /// <summary>
        /// The console Rar.exe next to the registered GUI executable is preferred; if it is absent,
        /// the GUI path itself is used. When the registry value is missing, GetDirectoryName yields
        /// null and File.Exists returns false, so control reaches the folder search, which likewise
        /// tries Rar.exe before WinRAR.exe.
        /// </summary>
        private static string FindWinRar()
        {
            var exe64 = ReadRegistryValue(@"SOFTWARE\WinRAR", "exe64");
            var cliFromRegistry = CombineIfExists(Path.GetDirectoryName(exe64), "Rar.exe");
            if (cliFromRegistry != null)
                return cliFromRegistry;
            if (File.Exists(exe64))
                return exe64;

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "WinRAR", "Rar.exe"),
                Path.Combine(programFilesX86, "WinRAR", "Rar.exe"),
                Path.Combine(programFiles, "WinRAR", "WinRAR.exe"),
                Path.Combine(programFilesX86, "WinRAR", "WinRAR.exe"));
        }

        private static string FindWinZip()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "WinZip", "wzzip.exe"),
                Path.Combine(programFilesX86, "WinZip", "wzzip.exe"));
        }

        private static string FindBandizip()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "Bandizip", "bz.exe"),
                Path.Combine(programFilesX86, "Bandizip", "bz.exe"));
        }

        /// <summary>
        /// Only the 7z.exe bundled inside PeaZip is looked for, under two known resource layouts,
        /// each in both Program Files folders.
        /// </summary>
        private static string FindPeaZipBackend()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "PeaZip", "res", "7z", "7z.exe"),
                Path.Combine(programFilesX86, "PeaZip", "res", "7z", "7z.exe"),
                Path.Combine(programFiles, "PeaZip", "res", "bin", "7z", "7z.exe"),
                Path.Combine(programFilesX86, "PeaZip", "res", "bin", "7z", "7z.exe"));
        }

        /// <summary>
        /// The per-user WindowsApps location is checked first, then a Program Files install with
        /// its console executable and finally its bundled 7z.exe.
        /// </summary>
        private static string FindNanaZip()
        {
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return FirstExisting(
                Path.Combine(localApplicationData, "Microsoft", "WindowsApps", "NanaZipC.exe"),
                Path.Combine(programFiles, "NanaZip", "NanaZipC.exe"),
                Path.Combine(programFiles, "NanaZip", "7z.exe"));
        }

        private static string FindPowerArchiver()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return FirstExisting(
                Path.Combine(programFiles, "PowerArchiver", "PACOMP.EXE"),
                Path.Combine(programFilesX86, "PowerArchiver", "PACOMP.EXE"));
        }

        /// <summary>
        /// Only System32, via Environment.SystemDirectory, is searched.
        /// </summary>
        private static string FindMakeCab()
        {
            var system = Environment.SystemDirectory;
            return FirstExisting(Path.Combine(system, "makecab.exe"));
        }

        /// <summary>
        /// Looks under HKEY_LOCAL_MACHINE, first at the given key and then under WOW6432Node,
        /// returning the first non-blank string. Values that are not strings become null through
        /// the cast and count as missing, as do blank strings; opened keys are disposed each pass.
        /// </summary>
        private static string ReadRegistryValue(string subKey, string valueName)
        {
            foreach (var key in new[] { subKey, @"WOW6432Node\" + subKey })
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    var value = registryKey == null ? null : registryKey.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Null for a blank directory or a missing file, which lets callers chain it straight onto
        /// a registry read that may have returned null.
        /// </summary>
        private static string CombineIfExists(string directory, string fileName)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return null;

            var path = Path.Combine(directory, fileName);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// The GUI executable gets a minimized window, while Rar.exe, any other name and a null
        /// path give Hidden.
        /// </summary>
        private static ArchiveProcessWindowMode ResolveWinRarWindowMode(string executablePath)
        {
            var fileName = Path.GetFileName(executablePath);
            return string.Equals(fileName, "WinRAR.exe", StringComparison.OrdinalIgnoreCase)
                ? ArchiveProcessWindowMode.Minimized
                : ArchiveProcessWindowMode.Hidden;
        }

        /// <summary>
        /// Candidates are tested in argument order, so callers list preferred locations first;
        /// blank entries are skipped, and null means none exist.
        /// </summary>
        private static string FirstExisting(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return path;
            }

            return null;
        }
    }
}
