// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): prompts answered from a host-filled queue, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
    }
    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        public PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] _ids;
        public SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public class PromptStringOptions { public string Message { get; set; } public bool AllowSpaces { get; set; } public PromptStringOptions(string message) { Message = message; } }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool SingleOnly { get; set; }
    }

    // Matches an object against DXF codes: 0 = type name, 8 = layer, 2 = block name (names comma-separated, with wildcards),
    // grouped by -4 "<OR"/"OR>", "<AND"/"AND>", "<NOT"/"NOT>". Other codes are not checked.
    public class SelectionFilter
    {
        readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] value) { _values = value ?? new TypedValue[0]; }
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
        /// <summary>
        /// Here '.', brackets and the backquote match literally, unlike AutoCAD's wildcards, where
        /// '.' matches any non-alphanumeric character and '[...]' gives a character set.
        /// </summary>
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

        // Host part: answers to the next prompts, in order; a prompt with nothing queued answers Cancel.
        public void QueueString(string value) => _answers.Enqueue(value);
        public void QueueSelection(params ObjectId[] ids) => _answers.Enqueue(ids);
        object Next() => _answers.Count > 0 ? _answers.Dequeue() : PromptStatus.Cancel;

        public PromptResult GetString(PromptStringOptions options)
        {
            var a = Next();
            if (!(a is string s)) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces && s.Contains(' ')) s = s.Substring(0, s.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            if (!(Next() is ObjectId[] ids)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var kept = ids.Where(i => !i.IsNull && !i.IsErased && (filter == null || filter.Matches(i.Obj))).Distinct();
            if (options.SingleOnly) kept = kept.Take(1);
            var arr = kept.ToArray();
            return arr.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(arr));
        }
    }
}
