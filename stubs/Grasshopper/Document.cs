// Stand-in for Grasshopper's document (Grasshopper.Kernel.GH_Document): holds objects and solves them once in dependency order, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        bool _solveAgain;
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public GH_UndoServer UndoServer { get; } = new GH_UndoServer();
        public string FilePath { get; set; }
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (_objects.Contains(obj)) return false;
            _objects.Insert(Math.Min(index, _objects.Count), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            obj.AddedToDocument(this);
            return true;
        }
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            foreach (var p in Params(obj)) { p.RemoveAllSources(); foreach (var r in p.Recipients.ToList()) r.RemoveSource(p); }
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            return true;
        }
        static IEnumerable<IGH_Param> Params(IGH_DocumentObject o) => o is IGH_Component c ? c.Params : o is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();

        // Referenced geometry is not cached here, so there is nothing to clear.
        public void ClearReferenceTable() { }

        // A scheduled solution runs at once, or right after the solution that is running (once).
        public void ScheduleSolution(int delay)
        {
            // The delay is ignored and the solution starts at once, unlike Grasshopper, which
            // waits that many milliseconds before solving.
            if (SolutionState == GH_ProcessStep.Process) _solveAgain = true;
            else NewSolution(false);
        }

        // Solves every expired object once, sources first.
        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionState == GH_ProcessStep.Process) return;
            if (expireAllObjects) foreach (var o in _objects.OfType<GH_ActiveObject>()) o.ClearData();
            for (int pass = 0; pass < 2; pass++)
            {
                _solveAgain = false;
                SolutionState = GH_ProcessStep.Process;
                try { var done = new HashSet<IGH_DocumentObject>(); foreach (var o in _objects.ToList()) Solve(o, done); }
                finally { SolutionState = GH_ProcessStep.PostProcess; }
                if (!_solveAgain) break;
            }
        }

        void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> done)
        {
            if (!done.Add(obj) || !(obj is IGH_ActiveObject a)) return;
            var inputs = obj is IGH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var src in inputs.SelectMany(i => i.Sources).ToList())
                Solve(src is GH_DocumentObject d && d.m_parent != null ? d.m_parent : src, done);
            if (a.Phase == GH_SolutionPhase.Computed || a.Phase == GH_SolutionPhase.Failed || a.Phase == GH_SolutionPhase.Collected) return;
            if (obj is IGH_Param fp) fp.CollectData(); else a.ComputeData();
        }
    }

    // The document's undo list: each record puts back what it saved; Undo takes the newest one.
    public class GH_UndoServer
    {
        readonly Stack<Action> _records = new Stack<Action>();
        internal void PushUndoRecord(Action undo) => _records.Push(undo);
        public void Undo() { if (_records.Count > 0) _records.Pop()(); }
    }
}
