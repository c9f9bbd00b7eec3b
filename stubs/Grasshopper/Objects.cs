// Stand-in for Grasshopper's document objects and parameters (Grasshopper.Kernel, Grasshopper.Kernel.Parameters): plain bookkeeping of data, sources and messages, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_GetterResult { cancel, success, accept }
    /// <summary>
    /// Only three event types are kept in this stub, unlike Grasshopper, whose enum names many more
    /// kinds of object change.
    /// </summary>
    public enum GH_ObjectEventType { Sources, PersistentData, Layout }
    public enum GH_ProcessStep { Process, PostProcess }
    public enum GH_SolutionPhase { Blank, Collected, Computing, Computed, Failed }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription() { }
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subcategory)
        { Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subcategory; }
        public GH_InstanceDescription(IGH_InstanceDescription other) : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }
        public string Name { get; set; } = "";
        public string NickName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string SubCategory { get; set; } = "";
        public Guid InstanceGuid { get; protected set; } = Guid.NewGuid();
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void ExpireSolution(bool recompute);
        void ExpirePreview(bool redraw);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_SolutionPhase Phase { get; set; }
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        internal GH_Document m_document;
        internal GH_DocumentObject m_parent;
        protected IGH_Attributes m_attributes;
        protected GH_DocumentObject() { }
        protected GH_DocumentObject(IGH_InstanceDescription tag) : base(tag) { }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public IGH_Attributes Attributes { get { if (m_attributes == null) CreateAttributes(); return m_attributes; } set => m_attributes = value; }
        public abstract void CreateAttributes();
        public GH_Document OnPingDocument() => m_document ?? m_parent?.OnPingDocument();
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void ExpireSolution(bool recompute) { }
        public virtual void ExpirePreview(bool redraw) { }
        // Nothing in the stand-in host listens for object changes.
        public void OnObjectChanged(GH_ObjectEventType type) { }
        // Undo is not rebuilt: records are ignored.
        public void RecordUndoEvent(string undoName) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click = null, bool enabled = true, bool @checked = false)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStripDropDown menu) { var s = new ToolStripSeparator(); menu.Items.Add(s); return s; }
        public static ToolStripItem Menu_AppendCustomItem(ToolStripDropDown menu, Control control, KeyEventHandler keydown = null, bool enabled = true, int width = -1, bool lockwidth = false)
        {
            if (width > 0) control.Width = width;
            if (keydown != null) control.KeyDown += keydown;
            var host = new ToolStripControlHost(control) { Enabled = enabled };
            menu.Items.Add(host);
            return host;
        }
        public virtual bool AppendMenuItems(ToolStripDropDown menu) { AppendAdditionalMenuItems(menu); return true; }
        protected virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            return true;
        }
        public virtual bool Read(GH_IReader reader)
        {
            var g = InstanceGuid; if (reader.TryGetGuid("InstanceGuid", ref g)) InstanceGuid = g;
            var n = NickName; if (reader.TryGetString("NickName", ref n)) NickName = n;
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ActiveObject() { }
        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }
        public GH_SolutionPhase Phase { get; set; }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) { if (!_messages.Contains((level, text))) _messages.Add((level, text)); }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
        public virtual void ClearData() { _messages.Clear(); Phase = GH_SolutionPhase.Blank; }
        public virtual void CollectData() { }
        public virtual void ComputeData() { }

        // Expiring clears this object's data and that of everything downstream; with recompute the document solves again at once
        // (or, while a solution runs, right after it).
        public override void ExpireSolution(bool recompute)
        {
            if (m_parent is GH_ActiveObject owner) { owner.ExpireSolution(recompute); return; }
            Expire();
            if (recompute) OnPingDocument()?.ScheduleSolution(0);
        }
        internal void Expire()
        {
            if (_expiring) return;
            _expiring = true;
            try { ClearData(); foreach (var r in Downstream()) r.Expire(); } finally { _expiring = false; }
        }
        bool _expiring;
        internal virtual IEnumerable<GH_ActiveObject> Downstream() => Enumerable.Empty<GH_ActiveObject>();
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        int ProxySourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        string TypeName { get; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        readonly List<IGH_Param> _sources = new List<IGH_Param>(), _recipients = new List<IGH_Param>();
        readonly List<Guid> _proxySources = new List<Guid>();
        protected GH_Param(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }
        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(new GH_InstanceDescription(name, nickname, description, category, subcategory)) { Access = access; }

        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public int ProxySourceCount => _proxySources.Count;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type Type => typeof(T);
        public virtual string TypeName => (!typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null ? (Activator.CreateInstance(typeof(T)) as IGH_Goo)?.TypeName : null) ?? typeof(T).Name;
        public override void CreateAttributes() => m_attributes = new Grasshopper.Kernel.Attributes.GH_FloatingParamAttributes(this);

        public void AddSource(IGH_Param source)
        {
            if (_sources.Contains(source)) return;
            _sources.Add(source); source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources); ExpireSolution(false);
        }
        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources); ExpireSolution(false);
        }
        public void RemoveAllSources() { foreach (var s in _sources.ToList()) RemoveSource(s); _proxySources.Clear(); }

        internal override IEnumerable<GH_ActiveObject> Downstream() => _recipients.Select(r => r is GH_DocumentObject d && d.m_parent is GH_ActiveObject o ? o : r as GH_ActiveObject).Where(o => o != null);
        public override void ClearData() { base.ClearData(); m_data.Clear(); }

        // Collects from the sources' volatile data (converted to T, paths kept), else from this parameter's own data.
        public override void CollectData()
        {
            if (Phase == GH_SolutionPhase.Collected || Phase == GH_SolutionPhase.Computed) return;
            m_data.Clear();
            if (_sources.Count > 0)
                foreach (var s in _sources)
                    foreach (var path in s.VolatileData.Paths)
                    {
                        var branch = m_data.EnsurePath(path);
                        foreach (var o in s.VolatileData.get_Branch(path))
                        {
                            var goo = Cast(o);
                            if (o != null && goo == null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {((IGH_Goo)o).TypeName} to {TypeName}");
                            branch.Add(goo);
                        }
                    }
            else CollectVolatileData_Custom();
            OnVolatileDataCollected();
            Phase = GH_SolutionPhase.Collected;
        }
        protected virtual void CollectVolatileData_Custom() { }
        protected virtual void OnVolatileDataCollected() { }

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var b = m_data.EnsurePath(path);
            while (b.Count < index) b.Add(null);
            if (index < b.Count) b[index] = Cast(data); else b.Add(Cast(data));
        }
        public void AddVolatileDataList(GH_Path path, IEnumerable list) { var b = m_data.EnsurePath(path); foreach (var o in list) b.Add(Cast(o)); }

        // Turns a value or another goo into this parameter's goo type.
        internal T Cast(object data)
        {
            if (data == null || data is T) return (T)data;
            if (typeof(T) == typeof(IGH_Goo)) return (T)(object)GH_Convert.ToGoo(data);
            if (typeof(T) == typeof(IGH_GeometricGoo)) return (T)(object)GH_Convert.ToGeometricGoo(data);
            if (!typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                var goo = (T)Activator.CreateInstance(typeof(T));
                if (goo.CastFrom(data)) return goo;
            }
            return data is IGH_Goo g && g.CastTo(out T t) ? t : null;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
            return true;
        }
        // Sources are kept as proxies (ids) until a document wires them again.
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int a = (int)Access, n = 0; bool opt = Optional;
            if (reader.TryGetInt32("Access", ref a)) Access = (GH_ParamAccess)a;
            if (reader.TryGetBoolean("Optional", ref opt)) Optional = opt;
            _proxySources.Clear();
            if (reader.TryGetInt32("SourceCount", ref n)) for (int i = 0; i < n; i++) _proxySources.Add(reader.GetGuid("Source", i));
            return true;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        readonly GH_Structure<T> _persistent = new GH_Structure<T>();
        protected GH_PersistentParam(IGH_InstanceDescription tag) : base(tag) { }
        public GH_Structure<T> PersistentData => _persistent;
        public void SetPersistentData(params object[] values) { _persistent.Clear(); foreach (var v in values) _persistent.Append(Cast(v), new GH_Path(0)); }
        public void SetPersistentData(IEnumerable<T> values) { _persistent.Clear(); _persistent.AppendRange(values, new GH_Path(0)); }
        protected override void CollectVolatileData_Custom() => m_data.MergeStructure(_persistent.Duplicate());

        /// <summary>
        /// Both prompts default to cancel in this stub, which leaves the data unchanged.
        /// Grasshopper declares them abstract, so each persistent parameter must supply its own.
        /// </summary>
        protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
        // The host window is not hidden or shown again here.
        protected void PrepareForPrompt() { }
        protected void RecoverFromPrompt() { }
        // The undo record keeps a copy of the persistent data as it stands now.
        public void RecordPersistentDataEvent(string undoName)
        {
            var before = _persistent.Duplicate();
            OnPingDocument()?.UndoServer.PushUndoRecord(() => { _persistent.Clear(); _persistent.MergeStructure(before); ExpireSolution(true); });
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendPromptOne(menu);
            Menu_AppendPromptMore(menu);
            var multi = Menu_CustomMultiValueItem(); if (multi != null) menu.Items.Add(multi);
            Menu_AppendManageCollection(menu);
            AppendAdditionalMenuItems(menu);
            return true;
        }
        protected virtual void Menu_AppendPromptOne(ToolStripDropDown menu) => Menu_AppendItem(menu, "Set one " + TypeName, (s, e) =>
        {
            T v = null;
            if (Prompt_Singular(ref v) != GH_GetterResult.cancel && v != null) { SetPersistentData(v); ExpireSolution(true); }
        }, SourceCount == 0);
        protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu) => Menu_AppendItem(menu, "Set multiple " + GH_Convert.ToPlural(TypeName), (s, e) =>
        {
            List<T> v = null;
            if (Prompt_Plural(ref v) != GH_GetterResult.cancel && v != null) { SetPersistentData(v); ExpireSolution(true); }
        }, SourceCount == 0);
        /// <summary>
        /// Only a "Clear values" item is added in this stub. Grasshopper's menu also offers an item
        /// that opens an editor to manage the collection.
        /// </summary>
        protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Clear values", (s, e) => { _persistent.Clear(); OnObjectChanged(GH_ObjectEventType.PersistentData); ExpireSolution(true); }, SourceCount == 0 && !_persistent.IsEmpty);
        protected virtual ToolStripMenuItem Menu_CustomMultiValueItem() => null;

        // Persistent data: one chunk per branch, one chunk per item holding the goo's type and what the goo writes.
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var pd = writer.CreateChunk("PersistentData");
            pd.SetInt32("Count", _persistent.PathCount);
            for (int b = 0; b < _persistent.PathCount; b++)
            {
                var bc = pd.CreateChunk("Branch", b);
                var list = _persistent.Branches[b];
                bc.SetString("Path", _persistent.Paths[b].ToString());
                bc.SetInt32("Count", list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var ic = bc.CreateChunk("Item", i);
                    if (list[i] == null) { ic.SetBoolean("Null", true); continue; }
                    ic.SetString("TypeName", list[i].GetType().AssemblyQualifiedName);
                    list[i].Write(ic);
                }
            }
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var pd = reader.FindChunk("PersistentData");
            if (pd == null) return true;
            _persistent.Clear();
            for (int b = 0; b < pd.GetInt32("Count"); b++)
            {
                var bc = pd.FindChunk("Branch", b);
                var path = new GH_Path(); path.FromString(bc.GetString("Path"));
                var branch = _persistent.EnsurePath(path);
                for (int i = 0; i < bc.GetInt32("Count"); i++)
                {
                    var ic = bc.FindChunk("Item", i);
                    bool isNull = false; ic.TryGetBoolean("Null", ref isNull);
                    T goo = null;
                    if (!isNull)
                    {
                        var type = GH_Convert.FindType(ic.GetString("TypeName"));
                        goo = type == null ? null : Activator.CreateInstance(type) as T;
                        if (goo != null && !goo.Read(ic)) goo = null;
                    }
                    branch.Add(goo);
                }
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    using Grasshopper.Kernel;

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("8964D33F-4F1E-4A7D-AA34-ED53BAF325CB");
    }
    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("474E43A2-A3D4-4AD6-B263-C58B941B68E5");
    }
    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base(new GH_InstanceDescription("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("C14FA2F2-13FB-48E5-9A33-6B5A23122CE0");
    }
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base(new GH_InstanceDescription("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("1E1D54CC-55D0-460B-83DD-FEC633E60CA1");
    }
}
