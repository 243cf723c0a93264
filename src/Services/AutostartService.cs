/*
 * Turns start-with-Windows on or off for the current user by writing or removing one value under
 * the HKCU Run key.
 */
using Microsoft.Win32;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class AutostartService
    {
        public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string ValueName = "ZENBEVIK-Ingest";

        public void SetEnabled(bool enabled, string executablePath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    // Quoted so a path containing spaces is run as a single command.
                    key.SetValue(ValueName, "\"" + executablePath + "\"");
                }
                else
                {
                    // Passing false makes removing a missing value a no-op instead of an error.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
