// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): plain bookkeeping, not the real product.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; Flags = flags; }
    }

    public enum ErrorStatus { OK = 0, NotApplicable, InvalidInput, InvalidIndex, InvalidExtents, KeyNotFound, DuplicateKey, DuplicateRecordName, WasErased, NotOpenForWrite, NullObjectId, AlreadyInDb, NotInDatabase, NoActiveTransactions, FileNotFound }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public class RXObject : IDisposable
    {
        public virtual object Clone() => MemberwiseClone();
        public virtual void Dispose() { }
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
    }

    public sealed class RXClass
    {
        static readonly System.Collections.Generic.Dictionary<Type, RXClass> _classes = new System.Collections.Generic.Dictionary<Type, RXClass>();
        internal static readonly System.Collections.Generic.Dictionary<string, string> DxfNames = new System.Collections.Generic.Dictionary<string, string>
        {
            ["Line"] = "LINE", ["Polyline"] = "LWPOLYLINE", ["Polyline3d"] = "POLYLINE", ["Arc"] = "ARC", ["Circle"] = "CIRCLE",
            ["DBPoint"] = "POINT", ["DBText"] = "TEXT", ["MText"] = "MTEXT", ["AttributeDefinition"] = "ATTDEF", ["AttributeReference"] = "ATTRIB",
            ["BlockReference"] = "INSERT", ["Hatch"] = "HATCH", ["Leader"] = "LEADER", ["MLeader"] = "MULTILEADER", ["SubDMesh"] = "MESH",
            ["PolyFaceMesh"] = "POLYLINE", ["PolygonMesh"] = "POLYLINE", ["Solid3d"] = "3DSOLID", ["Solid"] = "SOLID", ["NurbSurface"] = "NURBSURFACE", ["Region"] = "REGION",
            ["AlignedDimension"] = "DIMENSION", ["RotatedDimension"] = "DIMENSION",
            ["Xrecord"] = "XRECORD", ["DBDictionary"] = "DICTIONARY",
            ["LayerTableRecord"] = "LAYER", ["BlockTableRecord"] = "BLOCK_RECORD", ["LinetypeTableRecord"] = "LTYPE", ["TextStyleTableRecord"] = "STYLE",
            ["DimStyleTableRecord"] = "DIMSTYLE", ["Layout"] = "LAYOUT",
        };
        public Type Type { get; }
        public string Name => "AcDb" + Type.Name;
        public string DxfName { get; }
        public RXClass MyParent => Type.BaseType == null || Type.BaseType == typeof(RXObject) ? null : GetClass(Type.BaseType);
        RXClass(Type t) { Type = t; DxfName = DxfNames.TryGetValue(t.Name, out var d) ? d : t.Name.ToUpperInvariant(); }
        public static RXClass GetClass(Type type) { lock (_classes) { if (!_classes.TryGetValue(type, out var c)) _classes[type] = c = new RXClass(type); return c; } }
        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
        public override string ToString() => Name;
    }
}
