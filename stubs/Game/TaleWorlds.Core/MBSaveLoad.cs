// Stand-in for the game's API: saves found by name in the save folder and read back.
using System;
using System.IO;
using TaleWorlds.SaveSystem;
using TaleWorlds.SaveSystem.Load;

namespace TaleWorlds.Core
{
    public static class MBSaveLoad
    {
        private const string SaveFileExtension = ".sav";

        public static Version CurrentVersion { get; set; } = new Version(1, 0, 0);

        /// <summary>The save with that name, or null when no such file exists or its header can't be read.</summary>
        public static SaveGameFileInfo GetSaveFileWithName(string saveName)
        {
            string path = FileDriver.GetSaveFilePath(saveName + SaveFileExtension).FileFullPath;
            if (!File.Exists(path))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                MetaData metaData = MetaData.Deserialize(stream);
                return metaData == null ? null : new SaveGameFileInfo(saveName, metaData);
            }
        }

        /// <summary>Reads the save with that name; null when no such file exists or its header can't be read.</summary>
        public static LoadResult LoadSaveGameData(string saveName)
        {
            string path = FileDriver.GetSaveFilePath(saveName + SaveFileExtension).FileFullPath;
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            {
                MetaData metaData = MetaData.Deserialize(stream);
                if (metaData == null)
                {
                    return null;
                }
                byte[] data = new byte[stream.Length - stream.Position];
                stream.Read(data, 0, data.Length);
                return new LoadResult(saveName, metaData, data);
            }
        }

        public static void OnStartGame(LoadResult loadResult)
        {
        }
    }
}
