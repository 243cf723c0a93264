/*
 * Loads and saves AppSettings as JSON in settings.json beside the executable. Load falls back to
 * defaults when the file is missing and records that in CreatedDefaultSettingsOnLastLoad. Both
 * loaded and default settings pass through Normalize before being returned.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class SettingsStore
    {
        public const string SettingsFileName = "settings.json";

        public string BaseDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;

        public bool CreatedDefaultSettingsOnLastLoad { get; private set; }

        private string SettingsPath => Path.Combine(BaseDirectory, SettingsFileName);

        public AppSettings Load()
        {
            // Set on every Load, so it reflects only the most recent call.
            CreatedDefaultSettingsOnLastLoad = !File.Exists(SettingsPath);
            AppSettings settings;
            if (CreatedDefaultSettingsOnLastLoad)
            {
                settings = AppSettings.CreateDefault();
            }
            else
            {
                using (FileStream stream = File.OpenRead(SettingsPath))
                {
                    // A malformed file makes ReadObject throw; Load has no fallback for that case.
                    settings = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream);
                }
            }

            settings.Normalize();
            return settings;
        }

        public void Save(AppSettings settings)
        {
            // File.Create replaces any existing settings file.
            using (FileStream stream = File.Create(SettingsPath))
            {
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, settings);
            }
        }
    }
}
