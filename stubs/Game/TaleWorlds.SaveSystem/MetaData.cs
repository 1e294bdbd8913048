// Stand-in for the game's API: the save file's header. A save file is its MetaData (written by
// Serialize) followed by the saved game's own bytes.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TaleWorlds.SaveSystem
{
    public class MetaData
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>The value stored under the key, or null.</summary>
        public string this[string key]
        {
            get => _values.TryGetValue(key, out string value) ? value : null;
            set => _values[key] = value;
        }

        /// <summary>Writes the header: its byte length as a 32-bit integer, then the values as UTF-8 JSON.</summary>
        public void Serialize(Stream stream)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_values));
            var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(json.Length);
            writer.Write(json);
            writer.Flush();
        }

        /// <summary>Reads the header Serialize wrote; null when the stream holds none.</summary>
        public static MetaData Deserialize(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.UTF8, true);
            if (stream.Length - stream.Position < sizeof(int))
            {
                return null;
            }
            int length = reader.ReadInt32();
            if (length < 0 || length > stream.Length - stream.Position)
            {
                return null;
            }
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadBytes(length));
            var metaData = new MetaData();
            foreach (KeyValuePair<string, string> pair in values ?? new Dictionary<string, string>())
            {
                metaData._values[pair.Key] = pair.Value;
            }
            return metaData;
        }
    }

    public static class FileDriver
    {
        /// <summary>The folder saves are written to; set by the launcher (a "Saves" folder under the game's folder by default).</summary>
        public static string SaveFolder
        {
            get => _saveFolder ?? Path.Combine(TaleWorlds.Library.BasePath.Name, "Saves");
            set => _saveFolder = value;
        }

        private static string _saveFolder;

        public static TaleWorlds.Library.PlatformFilePath GetSaveFilePath(string fileName)
        {
            return new TaleWorlds.Library.PlatformFilePath(SaveFolder, fileName);
        }
    }

    public class SaveGameFileInfo
    {
        public SaveGameFileInfo(string name, MetaData metaData)
        {
            Name = name;
            MetaData = metaData;
        }

        public string Name { get; }
        public MetaData MetaData { get; }
    }
}
