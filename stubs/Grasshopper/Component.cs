// Stand-in for Grasshopper's components (Grasshopper.Kernel.GH_Component, param managers, IGH_DataAccess): one plain solve pass with item, list and longest-list matching, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public bool RegisterInputParam(IGH_Param p) => RegisterInputParam(p, Input.Count);
        public bool RegisterInputParam(IGH_Param p, int index) { ((GH_DocumentObject)p).m_parent = _owner; Input.Insert(Math.Min(index, Input.Count), p); return true; }
        public bool RegisterOutputParam(IGH_Param p) { ((GH_DocumentObject)p).m_parent = _owner; Output.Add(p); return true; }
        public bool UnregisterInputParameter(IGH_Param p) => Detach(p, Input);
        public bool UnregisterOutputParameter(IGH_Param p) => Detach(p, Output);
        bool Detach(IGH_Param p, List<IGH_Param> list)
        {
            if (!list.Remove(p)) return false;
            p.RemoveAllSources();
            foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            ((GH_DocumentObject)p).m_parent = null;
            _owner.ExpireSolution(false);
            return true;
        }
        public void OnParametersChanged() { _owner.Attributes.ExpireLayout(); _owner.OnObjectChanged(GH_ObjectEventType.Layout); }
        public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name || p.NickName == name);
        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(new GH_InstanceDescription(name, nickname, description, category, subCategory))
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this, true));
            RegisterOutputParams(new GH_OutputParamManager(this, false));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        public override void CreateAttributes() => m_attributes = new Grasshopper.Kernel.Attributes.GH_ComponentAttributes(this);
        public override void ClearData() { base.ClearData(); foreach (var p in Params) p.ClearData(); }
        internal override IEnumerable<GH_ActiveObject> Downstream() => Params.Output.OfType<GH_ActiveObject>().SelectMany(o => o.Downstream());

        protected override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        // One solve pass: item inputs are matched by longest list (the last item repeats), list and tree inputs pass their whole (flattened) data.
        public override void ComputeData()
        {
            foreach (var p in Params.Input) p.CollectData();
            Phase = GH_SolutionPhase.Computing;
            BeforeSolveInstance();
            var missing = Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0).ToList();
            foreach (var p in missing) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            if (missing.Count == 0)
            {
                var inputs = Params.Input.Select(p => p.VolatileData.AllData(false).ToList()).ToList();
                int n = 1;
                for (int k = 0; k < inputs.Count; k++) if (Params.Input[k].Access == GH_ParamAccess.item) n = Math.Max(n, inputs[k].Count);
                for (int i = 0; i < n; i++)
                {
                    var da = new GH_DataAccess(this, inputs, i);
                    try { SolveInstance(da); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
                    da.Store(n);
                }
            }
            foreach (var p in Params.Output) p.Phase = GH_SolutionPhase.Computed;
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        // The parameters are written one chunk each; reading restores them and adds or drops parameters to match what was saved.
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            WriteParams(writer, "param_input", Params.Input);
            WriteParams(writer, "param_output", Params.Output);
            return true;
        }
        static void WriteParams(GH_IWriter w, string name, List<IGH_Param> list)
        {
            w.SetInt32(name + "_count", list.Count);
            for (int i = 0; i < list.Count; i++) { var c = w.CreateChunk(name, i); c.SetString("Type", list[i].GetType().AssemblyQualifiedName); list[i].Write(c); }
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ReadParams(reader, "param_input", Params.Input, true);
            ReadParams(reader, "param_output", Params.Output, false);
            return true;
        }
        void ReadParams(GH_IReader r, string name, List<IGH_Param> list, bool input)
        {
            int n = 0;
            if (!r.TryGetInt32(name + "_count", ref n)) return;
            for (int i = 0; i < n; i++)
            {
                var c = r.FindChunk(name, i);
                if (i >= list.Count)
                {
                    var p = (IGH_Param)Activator.CreateInstance(GH_Convert.FindType(c.GetString("Type")));
                    if (input) Params.RegisterInputParam(p); else Params.RegisterOutputParam(p);
                }
                list[i].Read(c);
            }
            while (list.Count > n) { var last = list[list.Count - 1]; if (input) Params.UnregisterInputParameter(last); else Params.UnregisterOutputParameter(last); }
        }

        public partial class GH_ParamManager
        {
            readonly GH_Component _owner; readonly bool _input;
            internal GH_ParamManager(GH_Component owner, bool input) { _owner = owner; _input = input; }
            List<IGH_Param> List => _input ? _owner.Params.Input : _owner.Params.Output;
            public IGH_Param this[int index] => List[index];
            public int AddParameter(IGH_Param p)
            {
                if (_input) _owner.Params.RegisterInputParam(p); else _owner.Params.RegisterOutputParam(p);
                return List.IndexOf(p);
            }
            public int AddParameter(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
            { p.Name = name; p.NickName = nickname; p.Description = description; p.Access = access; return AddParameter(p); }
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Boolean(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Colour(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_GenericObject(), name, nickname, description, access);
        }
        public class GH_InputParamManager : GH_ParamManager { internal GH_InputParamManager(GH_Component o, bool i) : base(o, i) { } }
        public class GH_OutputParamManager : GH_ParamManager { internal GH_OutputParamManager(GH_Component o, bool i) : base(o, i) { } }
    }

    class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component _c; readonly List<List<IGH_Goo>> _in;
        readonly Dictionary<int, (object Value, bool IsList)> _out = new Dictionary<int, (object, bool)>();
        public GH_DataAccess(GH_Component c, List<List<IGH_Goo>> inputs, int iteration) { _c = c; _in = inputs; Iteration = iteration; }
        int Iteration { get; }

        IEnumerable<IGH_Goo> Items(int index)
        {
            if (index < 0 || index >= _in.Count || _in[index].Count == 0) return Enumerable.Empty<IGH_Goo>();
            var list = _in[index];
            return _c.Params.Input[index].Access == GH_ParamAccess.item ? new[] { list[Math.Min(Iteration, list.Count - 1)] } : list;
        }
        bool Convert<T>(IGH_Goo goo, out T value)
        {
            if (goo is T t) { value = t; return true; }
            if (goo.CastTo(out value)) return true;
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                var g = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (g.CastFrom(goo) || g.CastFrom(goo.ScriptVariable())) { value = (T)g; return true; }
            }
            _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
            return false;
        }
        public bool GetData<T>(int index, ref T destination)
        {
            var goo = Items(index).FirstOrDefault();
            if (goo == null || !Convert(goo, out T v)) return false;
            destination = v; return true;
        }
        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = Items(index).ToList();
            foreach (var g in items) if (g != null && Convert(g, out T v)) list.Add(v);
            return items.Count > 0;
        }
        public bool SetData(int index, object data) { if (index < 0 || index >= _c.Params.Output.Count) return false; _out[index] = (data, false); return true; }
        public bool SetDataList(int index, IEnumerable data) { if (index < 0 || index >= _c.Params.Output.Count) return false; _out[index] = (data, true); return true; }
        public bool SetDataList(string name, IEnumerable data) => SetDataList(_c.Params.IndexOfOutputParam(name), data);

        // Item outputs gather every iteration in branch {0} (null where nothing was set); list outputs get one branch per iteration.
        internal void Store(int iterations)
        {
            for (int o = 0; o < _c.Params.Output.Count; o++)
            {
                var p = _c.Params.Output[o];
                bool item = p.Access == GH_ParamAccess.item;
                var path = item || iterations == 1 ? new GH_Path(0) : new GH_Path(Iteration);
                _out.TryGetValue(o, out var r);
                if (r.IsList) p.AddVolatileDataList(path, (IEnumerable)r.Value ?? new object[0]);
                else if (item) p.AddVolatileData(path, Iteration, r.Value);
                else p.AddVolatileDataList(path, r.Value == null ? new object[0] : new[] { r.Value });
            }
        }
    }
}
