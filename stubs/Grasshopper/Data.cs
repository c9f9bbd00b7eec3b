// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data): paths and branches kept in plain lists, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        int[] _idx;
        public GH_Path() { _idx = new[] { 0 }; }
        public GH_Path(params int[] indices) { _idx = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public GH_Path(GH_Path other) { _idx = (int[])other._idx.Clone(); }
        public override string ToString() => "{" + string.Join(";", _idx) + "}";
        public bool FromString(string s)
        {
            try { _idx = s.Trim().Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x.Trim())).ToArray(); if (_idx.Length == 0) _idx = new[] { 0 }; return true; }
            catch { return false; }
        }
        public override bool Equals(object obj) => obj is GH_Path p && p._idx.SequenceEqual(_idx);
        public override int GetHashCode() => _idx.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(_idx.Length, other._idx.Length); i++) if (_idx[i] != other._idx[i]) return _idx[i].CompareTo(other._idx[i]);
            return _idx.Length.CompareTo(other._idx.Length);
        }
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        readonly List<GH_Path> _paths = new List<GH_Path>();
        readonly List<List<T>> _branches = new List<List<T>>();
        public GH_Structure() { }
        public GH_Structure(GH_Structure<T> other, bool shallow)
        {
            for (int i = 0; i < other._paths.Count; i++)
                AppendRange(other._branches[i].Select(g => shallow || g == null ? g : (T)g.Duplicate()), other._paths[i]);
        }
        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public IList<List<T>> Branches => _branches.AsReadOnly();
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        IList IGH_Structure.get_Branch(GH_Path path) => get_DataList(path);
        public List<T> get_DataList(GH_Path path) { int i = _paths.IndexOf(path); return i < 0 ? null : _branches[i]; }
        public List<T> EnsurePath(GH_Path path)
        {
            int i = _paths.IndexOf(path);
            if (i >= 0) return _branches[i];
            var b = new List<T>(); var p = new GH_Path(path);
            int at = _paths.FindIndex(x => x.CompareTo(p) > 0); if (at < 0) at = _paths.Count;
            _paths.Insert(at, p); _branches.Insert(at, b); return b;
        }
        public void Append(T data) => Append(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public IEnumerable<T> AllData(bool skipNulls) => _branches.SelectMany(b => b).Where(g => !skipNulls || g != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
        public void Clear() { _paths.Clear(); _branches.Clear(); }
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public void MergeStructure(GH_Structure<T> other) { for (int i = 0; i < other._paths.Count; i++) AppendRange(other._branches[i], other._paths[i]); }
    }
}
