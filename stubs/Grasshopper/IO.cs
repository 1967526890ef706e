// Stand-in for the host's serialization library (GH_IO): named values and nested chunks, saved as XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    /// <summary>
    /// Writes named values (optionally indexed) and child chunks.
    /// </summary>
    public interface GH_IWriter
    {
        /// <summary>
        /// Only these value kinds are offered; the library's writer also has setters for other
        /// kinds, such as byte arrays, colours and geometry points.
        /// </summary>
        void SetString(string itemName, string itemValue);
        void SetString(string itemName, int itemIndex, string itemValue);
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetGuid(string itemName, Guid itemValue);
        GH_IWriter CreateChunk(string chunkName);
        GH_IWriter CreateChunk(string chunkName, int chunkIndex);
    }

    /// <summary>
    /// Reads what a <see cref="GH_IWriter"/> stored; a missing item reads as the type's default.
    /// </summary>
    public interface GH_IReader
    {
        /// <summary>
        /// The library's reader also offers TryGet methods and counts of items and chunks, none of
        /// which this stub has.
        /// </summary>
        bool ItemExists(string itemName);
        string GetString(string itemName);
        string GetString(string itemName, int itemIndex);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        Guid GetGuid(string itemName);
        GH_IReader FindChunk(string chunkName);
        GH_IReader FindChunk(string chunkName, int chunkIndex);
    }

    /// <summary>
    /// The one concrete chunk: both writer and reader, with XML text and file round trips.
    /// </summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<(string Name, int Index, string Value)> _items = new List<(string, int, string)>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public GH_Chunk(string name) : this(name, -1) { }

        public GH_Chunk(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }

        private void Set(string name, int index, string value)
        {
            _items.RemoveAll(i => i.Name == name && i.Index == index);
            _items.Add((name, index, value));
        }

        private string Get(string name, int index)
        {
            foreach (var item in _items)
                if (item.Name == name && item.Index == index) return item.Value;
            return null;
        }

        public void SetString(string itemName, string itemValue) => Set(itemName, -1, itemValue ?? "");
        public void SetString(string itemName, int itemIndex, string itemValue) => Set(itemName, itemIndex, itemValue ?? "");
        public void SetBoolean(string itemName, bool itemValue) => Set(itemName, -1, itemValue ? "true" : "false");
        public void SetInt32(string itemName, int itemValue) => Set(itemName, -1, itemValue.ToString(Inv));
        public void SetDouble(string itemName, double itemValue) => Set(itemName, -1, itemValue.ToString("R", Inv));
        public void SetGuid(string itemName, Guid itemValue) => Set(itemName, -1, itemValue.ToString());

        public bool ItemExists(string itemName) => Get(itemName, -1) != null;
        public string GetString(string itemName) => Get(itemName, -1);
        public string GetString(string itemName, int itemIndex) => Get(itemName, itemIndex);
        public bool GetBoolean(string itemName) => Get(itemName, -1) == "true";
        public int GetInt32(string itemName) => int.TryParse(Get(itemName, -1), NumberStyles.Integer, Inv, out var v) ? v : 0;
        public double GetDouble(string itemName) => double.TryParse(Get(itemName, -1), NumberStyles.Float, Inv, out var v) ? v : 0.0;
        public Guid GetGuid(string itemName) => Guid.TryParse(Get(itemName, -1), out var v) ? v : Guid.Empty;

        public GH_IWriter CreateChunk(string chunkName) => CreateChunk(chunkName, -1);

        public GH_IWriter CreateChunk(string chunkName, int chunkIndex)
        {
            var chunk = new GH_Chunk(chunkName, chunkIndex);
            _chunks.Add(chunk);
            return chunk;
        }

        public GH_IReader FindChunk(string chunkName) => FindChunk(chunkName, -1);

        public GH_IReader FindChunk(string chunkName, int chunkIndex) =>
            _chunks.FirstOrDefault(c => c.Name == chunkName && c.Index == chunkIndex);

        /// <summary>
        /// The chunk and everything below it as XML text.
        /// </summary>
        public string Serialize_Xml() => ToXml().ToString();

        /// <summary>
        /// Replaces this chunk's contents with those of the XML text.
        /// </summary>
        public bool Deserialize_Xml(string xml)
        {
            _items.Clear();
            _chunks.Clear();
            FromXml(XElement.Parse(xml));
            return true;
        }

        public bool WriteToFile(string path)
        {
            System.IO.File.WriteAllText(path, Serialize_Xml());
            return true;
        }

        public bool ReadFromFile(string path) => Deserialize_Xml(System.IO.File.ReadAllText(path));

        private XElement ToXml()
        {
            var element = new XElement("chunk", new XAttribute("name", Name), new XAttribute("index", Index));
            foreach (var item in _items)
                element.Add(new XElement("item", new XAttribute("name", item.Name), new XAttribute("index", item.Index), item.Value));
            foreach (var chunk in _chunks)
                element.Add(chunk.ToXml());
            return element;
        }

        private void FromXml(XElement element)
        {
            foreach (var item in element.Elements("item"))
                _items.Add(((string)item.Attribute("name"), (int)item.Attribute("index"), item.Value));
            foreach (var child in element.Elements("chunk"))
            {
                var chunk = new GH_Chunk((string)child.Attribute("name"), (int)child.Attribute("index"));
                chunk.FromXml(child);
                _chunks.Add(chunk);
            }
        }
    }
}
