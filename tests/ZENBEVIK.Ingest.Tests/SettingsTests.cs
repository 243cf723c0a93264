/*
 * Tests the persisted parts of the program: the settings file round-trip, the autostart value
 * under the current user's Run key, and the error log. These tests write real files next to the
 * binaries and real registry values, so each one deletes what it creates to keep later runs
 * starting from defaults.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstLoadReportsDefaultsAndSavedSettingsSurviveALoad()
        {
            var store = new SettingsStore();
            string path = Path.Combine(store.BaseDirectory, SettingsStore.SettingsFileName);
            // Deleting the file first forces Load down the path that creates default settings,
            // which the flag on the next line reports.
            File.Delete(path);
            try
            {
                AppSettings settings = store.Load();
                Assert.True(store.CreatedDefaultSettingsOnLastLoad);
                Assert.Empty(settings.Buckets);

                settings.AutoStart = true;
                var bucket = new BucketSettings { Name = "Box", Path = "/tmp/box", ExcludeFromSendTo = true };
                bucket.Archive.Archiver = ArchiveTool.SevenZip;
                bucket.Archive.PerFileNameMode = PerFileArchiveNameMode.FileNameOnly;
                settings.Buckets.Add(bucket);
                store.Save(settings);

                // A new store instance reloads from disk, so the assertions cannot be satisfied by
                // state cached in the first store.
                var reloadedStore = new SettingsStore();
                AppSettings reloaded = reloadedStore.Load();
                Assert.False(reloadedStore.CreatedDefaultSettingsOnLastLoad);
                Assert.True(reloaded.AutoStart);
                BucketSettings loaded = Assert.Single(reloaded.Buckets);
                Assert.Equal(bucket.Id, loaded.Id);
                Assert.Equal("Box", loaded.Name);
                Assert.True(loaded.ExcludeFromSendTo);
                Assert.Equal(ArchiveTool.SevenZip, loaded.Archive.Archiver);
                Assert.Equal(PerFileArchiveNameMode.FileNameOnly, loaded.Archive.PerFileNameMode);
                // Hashes was left at its default, so this checks that the default list itself
                // survives saving and loading.
                Assert.Equal(bucket.Archive.Hashes, loaded.Archive.Hashes);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AutostartSetsAndRemovesItsRunValue()
        {
            var service = new AutostartService();
            service.SetEnabled(true, "/opt/zenbevik/ZENBEVIK.Ingest.exe");
            // The Run value holds the executable path wrapped in quotes, so a path with spaces
            // would still start as one command.
            Assert.Equal("\"/opt/zenbevik/ZENBEVIK.Ingest.exe\"", ReadRunValue());

            service.SetEnabled(false, "/opt/zenbevik/ZENBEVIK.Ingest.exe");
            // Disabling removes the value entirely instead of leaving it empty, so reading it
            // gives null.
            Assert.Null(ReadRunValue());
        }

        [Fact]
        public void ErrorsAreWrittenToTheLog()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ErrorLogService.LogFileName);
            File.Delete(path);

            // The second argument appears in square brackets in the log, followed by the exception
            // type and message, with the non-ASCII text kept.
            ErrorLogService.LogException(new InvalidOperationException("диск недоступен"), "user-visible");

            string log = File.ReadAllText(path);
            Assert.Contains("[user-visible]", log);
            Assert.Contains("InvalidOperationException: диск недоступен", log);
            File.Delete(path);
        }

        private static object ReadRunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The null-conditional operator covers a missing Run key, which then reads the
                // same as a missing value.
                return key?.GetValue("ZENBEVIK-Ingest");
            }
        }
    }
}
