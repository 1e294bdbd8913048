// Stand-in for the game's API: files on disk, under the game's base folder.
using System;
using System.IO;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        /// <summary>The game's install folder; set by the launcher (the program's folder by default).</summary>
        public static string Name { get; set; } = AppContext.BaseDirectory;
    }

    public struct PlatformFilePath
    {
        public PlatformFilePath(string folderPath, string fileName)
        {
            FolderPath = folderPath;
            FileName = fileName;
        }

        public string FolderPath { get; }
        public string FileName { get; }
        public string FileFullPath => Path.Combine(FolderPath ?? "", FileName ?? "");

        public override string ToString() => FileFullPath;
    }

    public static class FileHelper
    {
        /// <summary>The file's bytes, or null when it can't be read.</summary>
        public static byte[] GetFileContent(PlatformFilePath filePath)
        {
            try
            {
                return File.Exists(filePath.FileFullPath) ? File.ReadAllBytes(filePath.FileFullPath) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        public static void SaveFile(PlatformFilePath filePath, byte[] data)
        {
            Directory.CreateDirectory(filePath.FolderPath);
            File.WriteAllBytes(filePath.FileFullPath, data);
        }

        public static void DeleteFile(PlatformFilePath filePath)
        {
            if (File.Exists(filePath.FileFullPath))
            {
                File.Delete(filePath.FileFullPath);
            }
        }
    }
}
