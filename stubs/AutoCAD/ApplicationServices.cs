// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices(.Core)): plain bookkeeping, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => string.IsNullOrEmpty(Database.Filename) ? "Drawing1.dwg" : Database.Filename;
        public Document() { Database = new Database(); Editor = new Editor(this); }
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
    }

    public class DocumentCollectionEventArgs : EventArgs { public Document Document { get; } public DocumentCollectionEventArgs(Document d) { Document = d; } }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentDestroyedEventArgs : EventArgs { public string FileName { get; } }
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;
        bool _made;
        public event DocumentCollectionEventHandler DocumentCreated;
        // No drawing is ever closed here, so DocumentDestroyed never fires.
        public event DocumentDestroyedEventHandler DocumentDestroyed { add { } remove { } }
        // Host part: the active drawing is an empty one made on first access; a host or test may replace it or set it to null.
        public Document MdiActiveDocument { get { if (!_made) MdiActiveDocument = new Document(); return _active; } set { _made = true; if (value != null) Add(value); _active = value; } }
        void Add(Document d) { if (_docs.Contains(d)) return; _docs.Add(d); DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d)); }
        public IEnumerator GetEnumerator() => _docs.ToArray().GetEnumerator();
    }


    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object AcadApplication => Core.Application.AcadApplication;
        public static Window MainWindow => Core.Application.MainWindow;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["MENUBAR"] = 0 };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        // Host part: the COM application object; a host or test may set it (null = not available).
        public static object AcadApplication { get; set; } = new Autodesk.AutoCAD.Interop.AcadApplication();
        public static Window MainWindow { get; } = new Window();
        public static event EventHandler Idle;
        // Host part: the host's message loop calls this when it is idle.
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        public static object GetSystemVariable(string name) => _vars.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value) => _vars[name] = value;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class Window : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }
        public void Focus() { }
    }
}
