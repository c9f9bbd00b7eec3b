// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): plain bookkeeping, not the real product.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { Modal = 0 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        /// <summary>
        /// This stub drops the group name and flags, whereas AutoCAD's attribute keeps them as
        /// GroupName and Flags.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GlobalName = globalName; }
    }

    public enum ErrorStatus { NotApplicable, InvalidInput, InvalidIndex, InvalidExtents, KeyNotFound, DuplicateRecordName, WasErased, NotOpenForWrite, NullObjectId, AlreadyInDb, NotInDatabase, NoActiveTransactions, FileNotFound }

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
        static readonly System.Collections.Generic.Dictionary<string, string> DxfNames = new System.Collections.Generic.Dictionary<string, string>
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
        public string DxfName { get; }
        RXClass(Type t) { DxfName = DxfNames.TryGetValue(t.Name, out var d) ? d : t.Name.ToUpperInvariant(); }
        public static RXClass GetClass(Type type) { lock (_classes) { if (!_classes.TryGetValue(type, out var c)) _classes[type] = c = new RXClass(type); return c; } }
    }
}
