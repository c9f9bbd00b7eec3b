// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): prompts answered from a host-filled queue, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Cancel = -5002, Error = -5001, Keyword = -5005 }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
    }
    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
        public PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked) : base(status, null) { ObjectId = id; PickedPoint = picked; }
    }
    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        public PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
    }

    public class SelectedObject { public ObjectId ObjectId { get; } public SelectedObject(ObjectId id) { ObjectId = id; } }
    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly ObjectId[] _ids;
        public SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptOptions { public string Message { get; set; } public PromptOptions(string message) { Message = message; } }
    public class PromptStringOptions : PromptOptions { public bool AllowSpaces { get; set; } public string DefaultValue { get; set; } public PromptStringOptions(string message) : base(message) { } }
    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type type, bool exact)> Allowed = new List<(Type, bool)>();
        public string RejectMessage { get; private set; }
        public bool AllowNone { get; set; }
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool match) => Allowed.Add((type, match));
    }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    // Matches an object against DXF codes: 0 = type name, 8 = layer, 2 = block name (names comma-separated, with wildcards),
    // grouped by -4 "<OR"/"OR>", "<AND"/"AND>", "<NOT"/"NOT>". Other codes are not checked.
    public class SelectionFilter
    {
        readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] value) { _values = value ?? new TypedValue[0]; }
        public TypedValue[] GetFilter() => (TypedValue[])_values.Clone();
        internal bool Matches(DBObject o) { int i = 0; return Group(o, ref i, "AND>"); }
        bool Group(DBObject o, ref int i, string end)
        {
            var results = new List<bool>();
            for (; i < _values.Length; i++)
            {
                var tv = _values[i]; var s = tv.Value as string ?? Convert.ToString(tv.Value);
                if (tv.TypeCode == -4)
                {
                    if (s.StartsWith("<")) { i++; var op = s.Substring(1).ToUpperInvariant(); results.Add(Group(o, ref i, op + ">")); continue; }
                    break;
                }
                results.Add(One(o, tv.TypeCode, s));
            }
            if (end == "OR>") return results.Any(r => r);
            if (end == "NOT>") return !results.All(r => r);
            return results.All(r => r);
        }
        static bool One(DBObject o, int code, string pattern)
        {
            switch (code)
            {
                case 0: return Wild(RXClass.GetClass(o.GetType()).DxfName, pattern);
                case 8: return o is Entity e && Wild(e.Layer, pattern);
                case 2: return o is BlockReference b && Wild(b.Name, pattern);
                default: return true;
            }
        }
        internal static bool Wild(string value, string pattern) => pattern.Split(',').Any(p =>
        {
            bool not = p.StartsWith("~"); if (not) p = p.Substring(1);
            var rx = "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".").Replace(@"\#", "[0-9]").Replace("@", "[A-Za-z]") + "$";
            return Regex.IsMatch(value ?? "", rx, RegexOptions.IgnoreCase) != not;
        });
    }

    public class Editor
    {
        readonly Queue<object> _answers = new Queue<object>();
        public Document Document { get; }
        public Editor(Document doc) { Document = doc; }
        public void WriteMessage(string message) => Console.Out.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Out.Write(string.Format(format, args));

        // Host part: answers to the next prompts, in order; a prompt with nothing queued answers Cancel.
        public void QueueString(string value) => _answers.Enqueue(value);
        public void QueueEntity(ObjectId id) => _answers.Enqueue(id);
        public void QueueSelection(params ObjectId[] ids) => _answers.Enqueue(ids);
        public void QueueCancel() => _answers.Enqueue(PromptStatus.Cancel);
        public int PendingAnswers => _answers.Count;
        object Next() => _answers.Count > 0 ? _answers.Dequeue() : PromptStatus.Cancel;

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var a = Next();
            if (!(a is string s)) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces && s.Contains(' ')) s = s.Substring(0, s.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, s.Length == 0 && options.DefaultValue != null ? options.DefaultValue : s);
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            if (!(Next() is ObjectId id)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
            var t = id.Obj?.GetType();
            bool ok = t != null && !id.IsErased && (options.Allowed.Count == 0 || options.Allowed.Any(a => a.exact ? a.type == t : a.type.IsAssignableFrom(t)));
            if (!ok) { if (options.RejectMessage != null) WriteMessage(options.RejectMessage); return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, Point3d.Origin); }
            var picked = id.Obj is Entity e ? TryMin(e) : Point3d.Origin;
            return new PromptEntityResult(PromptStatus.OK, id, picked);
        }
        static Point3d TryMin(Entity e) { try { return e.GeometricExtents.MinPoint; } catch (Runtime.Exception) { return Point3d.Origin; } }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            if (!(Next() is ObjectId[] ids)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var kept = ids.Where(i => !i.IsNull && !i.IsErased && (filter == null || filter.Matches(i.Obj)));
            if (!options.AllowDuplicates) kept = kept.Distinct();
            if (options.SingleOnly) kept = kept.Take(1);
            var arr = kept.ToArray();
            return arr.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(arr));
        }
    }
}
