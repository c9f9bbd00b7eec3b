// Stand-in for the Rhino.Inside.AutoCAD framework's drawing-change tracking, selection filters and object picking (Rhino.Inside.AutoCAD.GrasshopperLibrary): plain stand-in, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Rhino.Inside.AutoCAD.GrasshopperLibrary
{
    public enum AutocadChangeKind { Added, Modified, Erased }

    // The objects one drawing change touched; a modification only counts where includeModified asks for it.
    public class AutocadDocumentChange : IAutocadDocumentChange
    {
        readonly List<(IDbObject Object, AutocadChangeKind Kind)> _items = new List<(IDbObject, AutocadChangeKind)>();
        public void Add(DBObject obj, AutocadChangeKind kind) => _items.Add((new AutocadDbObjectWrapper(obj), kind));
        public bool DoesEffectObject(IObjectId objectId, bool includeModified)
        {
            var id = objectId?.Unwrap() ?? ObjectId.Null;
            return !id.IsNull && _items.Any(i => i.Object.UnwrapObject().ObjectId == id && (includeModified || i.Kind != AutocadChangeKind.Modified));
        }
        public IEnumerable<IDbObject> GetAffectedObjects(ChangeType changeType) =>
            _items.Where(i => (i.Kind == AutocadChangeKind.Erased) == (changeType == ChangeType.Erased)).Select(i => i.Object);
        public IEnumerator<IDbObject> GetEnumerator() => _items.Select(i => i.Object).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Listens to the open drawings and expires the Grasshopper objects a change affects: reference components, components with
    // reference inputs, and floating reference parameters, in the documents it watches (those holding framework components, those
    // the host registers, and the active canvas's). The changes of one transaction reach Grasshopper together once it has ended
    // (after the drawing's own event handlers ran); changes made while a solution runs wait for AutoCAD's next idle.
    public static class AutocadDocumentChangeWatcher
    {
        static readonly List<WeakReference<GH_Document>> _documents = new List<WeakReference<GH_Document>>();
        static readonly HashSet<Database> _hooked = new HashSet<Database>();
        static AutocadDocumentChange _pending;
        static bool _started, _waitingForIdle;

        public static void Watch(GH_Document document)
        {
            if (!Documents.Contains(document)) _documents.Add(new WeakReference<GH_Document>(document));
            if (_started) return;
            _started = true;
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Acad.DocumentManager) Hook(d.Database);
            Acad.DocumentManager.DocumentCreated += (s, e) => Hook(e.Document.Database);
        }

        static IEnumerable<GH_Document> Documents =>
            _documents.Select(w => w.TryGetTarget(out var d) ? d : null).Concat(new[] { Grasshopper.Instances.ActiveCanvas?.Document }).Where(d => d != null).Distinct().ToList();

        static void Hook(Database db)
        {
            if (db == null || !_hooked.Add(db)) return;
            db.ObjectAppended += (s, e) => OnChange(db, e.DBObject, AutocadChangeKind.Added);
            db.ObjectModified += (s, e) => OnChange(db, e.DBObject, AutocadChangeKind.Modified);
            db.ObjectErased += (s, e) => OnChange(db, e.DBObject, e.Erased ? AutocadChangeKind.Erased : AutocadChangeKind.Added);
            db.TransactionManager.TransactionEnded += (s, e) => { if (db.TransactionManager.NumberOfActiveTransactions == 0) Flush(); };
        }

        static void OnChange(Database db, DBObject obj, AutocadChangeKind kind)
        {
            (_pending ?? (_pending = new AutocadDocumentChange())).Add(obj, kind);
            if (db.TransactionManager.NumberOfActiveTransactions == 0) Flush();
        }

        static void Flush()
        {
            if (_pending == null) return;
            if (Documents.Any(d => d.SolutionState == GH_ProcessStep.Process))
            {
                if (!_waitingForIdle) { _waitingForIdle = true; Acad.Idle += FlushPending; }
                return;
            }
            var change = _pending; _pending = null;
            Dispatch(change);
        }

        static void FlushPending(object sender, EventArgs e)
        {
            Acad.Idle -= FlushPending;
            _waitingForIdle = false;
            Flush();
        }

        static void Dispatch(IAutocadDocumentChange change)
        {
            foreach (var doc in Documents)
                foreach (var obj in doc.Objects.ToList())
                    if (IsAffected(obj, change)) obj.ExpireSolution(false);
        }

        static bool IsAffected(IGH_DocumentObject obj, IAutocadDocumentChange change)
        {
            if (obj is IReferenceComponent rc) return rc.NeedsToBeExpired(change);
            if (obj is IGH_Component c) return c.Params.Input.OfType<IReferenceParam>().Any(p => ((IGH_Param)p).SourceCount == 0 && p.NeedsToBeExpired(change));
            return obj is IReferenceParam rp && rp.NeedsToBeExpired(change);
        }
    }

    // Marks a component's output stale when a relevant drawing object changes after its last solve; with auto refresh on,
    // the component solves again at AutoCAD's next idle, once the change is committed.
    public class StaleDataTracker : IStaleDataTracker
    {
        const string AutoRefreshKey = "StaleDataAutoRefresh";
        readonly IGH_ActiveObject _component;
        readonly Func<IDbObject, bool> _isRelevant;
        readonly HashSet<Database> _hooked = new HashSet<Database>();

        public StaleDataTracker(IGH_ActiveObject component, Func<IDbObject, bool> isRelevant, bool autoRefresh)
        { _component = component; _isRelevant = isRelevant; AutoRefresh = autoRefresh; }

        public bool IsStale { get; private set; }
        public bool AutoRefresh { get; set; }

        public void OnSolveBeginning()
        {
            IsStale = false;
            var db = Acad.DocumentManager.MdiActiveDocument?.Database;
            if (db == null || !_hooked.Add(db)) return;
            db.ObjectAppended += (s, e) => OnChange(e.DBObject);
            db.ObjectModified += (s, e) => OnChange(e.DBObject);
            db.ObjectErased += (s, e) => OnChange(e.DBObject);
        }

        void OnChange(DBObject obj)
        {
            if (IsStale || !_isRelevant(new AutocadDbObjectWrapper(obj))) return;
            IsStale = true;
            if (_component.OnPingDocument()?.SolutionState == GH_ProcessStep.Process) return;
            if (AutoRefresh) Acad.Idle += Refresh;
        }

        void Refresh(object sender, EventArgs e)
        {
            Acad.Idle -= Refresh;
            if (AutoRefresh && IsStale) _component.ExpireSolution(true);
        }

        public void AppendMenuItems(ToolStripDropDown menu) =>
            GH_DocumentObject.Menu_AppendItem(menu, "CAD 变化时自动刷新", (s, e) => { AutoRefresh = !AutoRefresh; if (AutoRefresh && IsStale) _component.ExpireSolution(true); }, true, AutoRefresh);

        public bool Read(GH_IReader reader) { bool v = AutoRefresh; if (reader.TryGetBoolean(AutoRefreshKey, ref v)) AutoRefresh = v; return true; }
        public bool Write(GH_IWriter writer) { writer.SetBoolean(AutoRefreshKey, AutoRefresh); return true; }
    }

    // Picks drawing objects through the active document's editor prompts with a filter's selection filter.
    public class AutocadObjectPicker
    {
        static Editor Editor => Acad.DocumentManager.MdiActiveDocument?.Editor;

        public IEntity PickObject(IObjectFilter filter, string message) => Pick(filter, message, true)?.FirstOrDefault();
        public List<IEntity> PickObjects(IObjectFilter filter, string message) => Pick(filter, message, false);

        // Null when the prompt is cancelled or nothing passes the filter.
        static List<IEntity> Pick(IObjectFilter filter, string message, bool single)
        {
            var editor = Editor;
            if (editor == null) return null;
            var options = new PromptSelectionOptions { MessageForAdding = message, SingleOnly = single };
            var result = editor.GetSelection(options, filter?.GetSelectionFilter().Unwrap());
            if (result.Status != PromptStatus.OK) return null;
            return result.Value.GetObjectIds().Select(id => AutocadDb.Open(id)).OfType<Entity>().Select(e => (IEntity)new AutocadEntityWrapper(e)).ToList();
        }

        // The current state of a referenced entity, if it is still in its drawing.
        public bool TryGetUpdatedObject(IObjectId objectId, out IEntity updated)
        {
            updated = null;
            var id = objectId?.Unwrap() ?? ObjectId.Null;
            if (id.IsNull || id.IsErased || !(AutocadDb.Open(id) is Entity e)) return false;
            updated = new AutocadEntityWrapper(e);
            return true;
        }
    }
}

namespace Rhino.Inside.AutoCAD.Interop
{
    // Selection filters by DXF type name; a change counts when it touches an object of one of the managed types.
    public abstract class TypeObjectFilter : IObjectFilter
    {
        readonly string _dxfNames;
        readonly Type[] _types;
        protected TypeObjectFilter(string dxfNames, params Type[] types) { _dxfNames = dxfNames; _types = types; }
        public IAutocadSelectionFilterWrapper GetSelectionFilter() => new AutocadSelectionFilterWrapper(new SelectionFilter(new[] { new TypedValue(0, _dxfNames) }));
        public bool IsAffectedByChange(IAutocadDocumentChange change) => change.Any(o => _types.Any(t => t.IsInstanceOfType(o.UnwrapObject())));
    }
    public class TextFilter : TypeObjectFilter { public TextFilter() : base("TEXT,MTEXT", typeof(DBText), typeof(MText)) { } }
    public class CurveFilter : TypeObjectFilter { public CurveFilter() : base("LINE,LWPOLYLINE,POLYLINE,ARC,CIRCLE,ELLIPSE,SPLINE", typeof(Curve)) { } }
    public class MeshFilter : TypeObjectFilter { public MeshFilter() : base("MESH,POLYLINE", typeof(SubDMesh), typeof(PolyFaceMesh), typeof(PolygonMesh)) { } }
    public class LeaderFilter : TypeObjectFilter { public LeaderFilter() : base("LEADER,MULTILEADER", typeof(Leader), typeof(MLeader)) { } }
}
