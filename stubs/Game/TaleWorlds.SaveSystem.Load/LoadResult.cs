// Stand-in for the game's API: a save file read back from disk.
using TaleWorlds.SaveSystem;

namespace TaleWorlds.SaveSystem.Load
{
    public class LoadResult
    {
        public LoadResult(string saveName, MetaData metaData, byte[] data)
        {
            SaveName = saveName;
            MetaData = metaData;
            Data = data;
        }

        public bool Successful => MetaData != null;
        public string SaveName { get; }
        public MetaData MetaData { get; }

        /// <summary>The saved game's own bytes, after the header.</summary>
        public byte[] Data { get; }
    }
}
