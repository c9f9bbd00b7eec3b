// Stand-in for Grasshopper's GH_IO.Serialization (GH_IReader/GH_IWriter chunks): an in-memory chunk tree, not the real archive format.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
        void SetString(string name, string value);
        void SetInt32(string name, int value);
        void SetBoolean(string name, bool value);
        void SetDouble(string name, double value);
        void SetGuid(string name, Guid value); void SetGuid(string name, int index, Guid value);
    }

    public interface GH_IReader
    {
        GH_IReader FindChunk(string name); GH_IReader FindChunk(string name, int index);
        string GetString(string name);
        int GetInt32(string name);
        Guid GetGuid(string name, int index);
        bool TryGetString(string name, ref string value); bool TryGetInt32(string name, ref int value);
        bool TryGetBoolean(string name, ref bool value); bool TryGetDouble(string name, ref double value);
        bool TryGetGuid(string name, ref Guid value);
    }

    // One node of the tree: items and child chunks are addressed by (name, index), as "name(index)" in the real format.
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<(string, int), object> _items = new Dictionary<(string, int), object>();
        readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();
        public GH_Chunk(string name = "Root", int index = -1) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index) { _chunks.RemoveAll(c => c.Name == name && c.Index == index); var c2 = new GH_Chunk(name, index); _chunks.Add(c2); return c2; }
        public GH_IReader FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        void Set(string n, int i, object v) => _items[(n, i)] = v;
        T Get<T>(string n, int i) => _items.TryGetValue((n, i), out var v) ? (T)v : throw new KeyNotFoundException($"Item {n}({i}) not found in chunk {Name}");
        bool TryGet<T>(string n, ref T value) { if (_items.TryGetValue((n, -1), out var v) && v is T t) { value = t; return true; } return false; }

        public void SetString(string name, string value) => Set(name, -1, value);
        public void SetInt32(string name, int value) => Set(name, -1, value);
        public void SetBoolean(string name, bool value) => Set(name, -1, value);
        public void SetDouble(string name, double value) => Set(name, -1, value);
        public void SetGuid(string name, Guid value) => Set(name, -1, value);
        public void SetGuid(string name, int index, Guid value) => Set(name, index, value);

        public string GetString(string name) => Get<string>(name, -1);
        public int GetInt32(string name) => Get<int>(name, -1);
        public Guid GetGuid(string name, int index) => Get<Guid>(name, index);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, ref value);
        public bool TryGetGuid(string name, ref Guid value) => TryGet(name, ref value);
    }
}
