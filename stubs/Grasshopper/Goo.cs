// Stand-in for Grasshopper's data types (Grasshopper.Kernel.Types: IGH_Goo, GH_Goo<T>, primitive goo): plain value wrappers with plain casts, not the real product.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;
        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }
        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string IsValidWhyNot => IsValid ? string.Empty : "Null " + TypeName;
        public virtual string TypeName => typeof(T).Name;
        public virtual string TypeDescription => TypeName;
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual bool CastFrom(object source) { if (GH_Convert.Raw(source) is T t) { m_value = t; return true; } return false; }
        public virtual bool CastTo<Q>(out Q target) { if (m_value is Q q) { target = q; return true; } target = default; return false; }
        public virtual object ScriptVariable() => m_value;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
        public override string ToString() => m_value == null ? "Null" : m_value.ToString();
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = string.Empty; }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override bool CastFrom(object s) => GH_Convert.TryCast(GH_Convert.Raw(s), out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.TryCast(m_value, out target);
        public override bool Write(GH_IWriter w) { w.SetString("value", m_value); return true; }
        public override bool Read(GH_IReader r) => r.TryGetString("value", ref m_value);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        public override bool CastFrom(object s) => GH_Convert.TryCast(GH_Convert.Raw(s), out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.TryCast(m_value, out target);
        public override bool Write(GH_IWriter w) { w.SetInt32("value", m_value); return true; }
        public override bool Read(GH_IReader r) => r.TryGetInt32("value", ref m_value);
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override bool CastFrom(object s) => GH_Convert.TryCast(GH_Convert.Raw(s), out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.TryCast(m_value, out target);
        public override bool Write(GH_IWriter w) { w.SetDouble("value", m_value); return true; }
        public override bool Read(GH_IReader r) => r.TryGetDouble("value", ref m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override bool CastFrom(object s) => GH_Convert.TryCast(GH_Convert.Raw(s), out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.TryCast(m_value, out target);
        public override bool Write(GH_IWriter w) { w.SetBoolean("value", m_value); return true; }
        public override bool Read(GH_IReader r) => r.TryGetBoolean("value", ref m_value);
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string TypeName => "Colour";
        public override bool CastFrom(object s) => GH_Convert.TryCast(GH_Convert.Raw(s), out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.TryCast(m_value, out target);
        public override bool Write(GH_IWriter w) { w.SetInt32("argb", m_value.ToArgb()); return true; }
        public override bool Read(GH_IReader r) { int a = 0; if (!r.TryGetInt32("argb", ref a)) return false; m_value = Color.FromArgb(a); return true; }
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B}" + (m_value.A == 255 ? "" : $",{m_value.A}");
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => "Generic Data";
        public override bool CastFrom(object s) { m_value = GH_Convert.Raw(s); return m_value != null; }
        public override bool CastTo<Q>(out Q target) => m_value is IGH_Goo g ? g.CastTo(out target) : GH_Convert.TryCast(m_value, out target);
    }
}

namespace Grasshopper.Kernel
{
    using Grasshopper.Kernel.Types;

    public static partial class GH_Convert
    {
        public static string ToPlural(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.EndsWith("s") || s.EndsWith("x") || s.EndsWith("ch") || s.EndsWith("sh")) return s + "es";
            if (s.Length > 1 && s.EndsWith("y") && "aeiou".IndexOf(char.ToLowerInvariant(s[s.Length - 2])) < 0) return s.Substring(0, s.Length - 1) + "ies";
            return s + "s";
        }

        // A saved type name is found by its assembly-qualified name, else by full name in any loaded assembly.
        internal static Type FindType(string name) =>
            Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name.Split(',')[0])).FirstOrDefault(t => t != null);

        public static object Raw(object o) => o is IGH_Goo g ? g.ScriptVariable() : o;

        public static IGH_Goo ToGoo(object o)
        {
            switch (o)
            {
                case null: return null;
                case IGH_Goo g: return g;
                case string s: return new GH_String(s);
                case int i: return new GH_Integer(i);
                case double d: return new GH_Number(d);
                case bool b: return new GH_Boolean(b);
                case Color c: return new GH_Colour(c);
            }
            return ToGeometricGoo(o) ?? (IGH_Goo)new GH_ObjectWrapper(o);
        }

        // Plain conversions between text, numbers, booleans and colours (invariant culture).
        public static bool TryCast<Q>(object raw, out Q target)
        {
            target = default;
            if (raw == null) return false;
            if (raw is Q direct) { target = direct; return true; }
            object r = null;
            var t = typeof(Q);
            try
            {
                if (t == typeof(string)) r = raw is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : raw.ToString();
                else if (t == typeof(double))
                {
                    if (raw is string s) { if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) r = x; }
                    else if (raw is bool b) r = b ? 1.0 : 0.0;
                    else if (raw is IConvertible) r = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                }
                else if (t == typeof(int)) { if (TryCast(raw, out double x) && Math.Abs(x) <= int.MaxValue) r = (int)Math.Round(x); }
                else if (t == typeof(bool))
                {
                    if (raw is string s)
                    {
                        s = s.Trim().ToLowerInvariant();
                        if (s == "true" || s == "yes") r = true; else if (s == "false" || s == "no") r = false;
                        else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) r = x != 0;
                    }
                    else if (TryCast(raw, out double x)) r = x != 0;
                }
                else if (t == typeof(Color))
                {
                    if (raw is int i) r = Color.FromArgb(i);
                    else if (raw is string s)
                    {
                        var p = s.Split(',');
                        if ((p.Length == 3 || p.Length == 4) && Array.TrueForAll(p, x => int.TryParse(x.Trim(), out var v) && v >= 0 && v <= 255))
                        {
                            var v = Array.ConvertAll(p, x => int.Parse(x.Trim()));
                            r = p.Length == 3 ? Color.FromArgb(v[0], v[1], v[2]) : Color.FromArgb(v[3], v[0], v[1], v[2]);
                        }
                        else { var c = Color.FromName(s.Trim()); if (c.IsKnownColor) r = c; }
                    }
                }
            }
            catch (Exception) { r = null; }
            if (r == null) return false;
            target = (Q)r;
            return true;
        }
    }
}
