/*
 * Keeps the user's Send To folder in step with the buckets. Each bucket not excluded from Send To
 * gets one shortcut that launches the executable with "--bucket <id>", which Program parses to
 * route the sent files. The WScript.Shell COM object is driven through late binding. Shortcuts
 * recognized as this app's own that match no current bucket are deleted, then every wanted
 * shortcut is written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.Services
{
    public sealed class ShellIntegrationService
    {
        public const string BucketArgument = "--bucket";

        public void SyncSendTo(AppSettings settings, string executablePath)
        {
            string sendTo = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            // Does nothing if the Send To folder can't be found or WScript.Shell isn't registered.
            if (string.IsNullOrWhiteSpace(sendTo) || !Directory.Exists(sendTo) || shellType == null)
            {
                return;
            }

            object shell = Activator.CreateInstance(shellType);
            try
            {
                // Maps each shortcut path to its bucket, compared case-insensitively like Windows
                // paths.
                var wanted = new Dictionary<string, BucketSettings>(StringComparer.OrdinalIgnoreCase);
                foreach (BucketSettings bucket in settings.Buckets)
                {
                    if (bucket.ExcludeFromSendTo)
                    {
                        continue;
                    }

                    string name = FileOperations.SanitizeFileName(bucket.Name);
                    string path = Path.Combine(sendTo, name + ".lnk");
                    // Buckets whose sanitized names collide are numbered: three buckets named Docs
                    // give Docs.lnk, Docs (2).lnk and Docs (3).lnk.
                    for (int index = 2; wanted.ContainsKey(path); index++)
                    {
                        path = Path.Combine(sendTo, name + " (" + index + ").lnk");
                    }

                    wanted[path] = bucket;
                }

                // Only shortcuts that target this executable with a "--bucket " argument are
                // removed; any other shortcut stays.
                foreach (string path in Directory.GetFiles(sendTo, "*.lnk"))
                {
                    if (!wanted.ContainsKey(path) && IsOwnShortcut(shell, path, executablePath))
                    {
                        File.Delete(path);
                    }
                }

                // CreateShortcut opens an existing .lnk or a new one, so target and arguments are
                // rewritten every time and changed ids take effect.
                foreach (KeyValuePair<string, BucketSettings> pair in wanted)
                {
                    object shortcut = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, pair.Key);
                    Invoke(shortcut, "TargetPath", BindingFlags.SetProperty, executablePath);
                    Invoke(shortcut, "Arguments", BindingFlags.SetProperty, BucketArgument + " " + pair.Value.Id);
                    Invoke(shortcut, "Description", BindingFlags.SetProperty, "ZENBEVIK-Ingest: " + pair.Value.Name);
                    Invoke(shortcut, "Save", BindingFlags.InvokeMethod);
                    // Each COM object is released explicitly, not left to the garbage collector.
                    Marshal.ReleaseComObject(shortcut);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// A shortcut counts as this app's own when its target matches the executable path,
        /// ignoring case, and its arguments begin with "--bucket ".
        /// </summary>
        private static bool IsOwnShortcut(object shell, string path, string executablePath)
        {
            object shortcut = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
            try
            {
                return string.Equals((string)Invoke(shortcut, "TargetPath", BindingFlags.GetProperty), executablePath, StringComparison.OrdinalIgnoreCase)
                    && ((string)Invoke(shortcut, "Arguments", BindingFlags.GetProperty)).StartsWith(BucketArgument + " ", StringComparison.Ordinal);
            }
            finally
            {
                Marshal.ReleaseComObject(shortcut);
            }
        }

        /// <summary>
        /// Calls a member by name through InvokeMember, the late-bound route into the COM object.
        /// </summary>
        private static object Invoke(object target, string member, BindingFlags flags, params object[] arguments)
        {
            return target.GetType().InvokeMember(member, flags, null, target, arguments);
        }
    }
}
