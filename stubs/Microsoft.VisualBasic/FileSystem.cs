// Stand-in for the .NET Framework's Microsoft.VisualBasic.FileIO, which Debian's Mono lacks.
// Only what FileOperations calls: SendToRecycleBin moves the entry into the user's trash folder
// (~/.local/share/Trash/files, under a free name there); DeletePermanently deletes it.
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
    public enum UIOption
    {
        OnlyErrorDialogs = 2,
        AllDialogs = 3
    }

    public enum RecycleOption
    {
        DeletePermanently = 2,
        SendToRecycleBin = 3
    }

    public static class FileSystem
    {
        /// <summary>
        /// showUI is ignored, so no dialog ever appears; the library shows progress and
        /// confirmation dialogs for AllDialogs and error dialogs for either option.
        /// </summary>
        public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        {
            if (recycle == RecycleOption.SendToRecycleBin)
            {
                File.Move(file, GetTrashPath(file));
            }
            else
            {
                File.Delete(file);
            }
        }

        public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
        {
            if (recycle == RecycleOption.SendToRecycleBin)
            {
                Directory.Move(directory, GetTrashPath(directory));
            }
            else
            {
                Directory.Delete(directory, true);
            }
        }

        private static string GetTrashPath(string path)
        {
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Trash", "files");
            Directory.CreateDirectory(trash);
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            string target = Path.Combine(trash, name);
            for (int index = 2; File.Exists(target) || Directory.Exists(target); index++)
            {
                target = Path.Combine(trash, name + "." + index);
            }

            return target;
        }
    }
}
