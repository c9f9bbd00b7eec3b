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
        public Document() : this(new Database()) { }
        public Document(Database db) { Database = db; Editor = new Editor(this); }
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public class DocumentCollectionEventArgs : EventArgs { public Document Document { get; } public DocumentCollectionEventArgs(Document d) { Document = d; } }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentDestroyedEventArgs : EventArgs { public string FileName { get; } public DocumentDestroyedEventArgs(string f) { FileName = f; } }
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;
        bool _made;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentDestroyedEventHandler DocumentDestroyed;
        public int Count => _docs.Count;
        // Host part: the active drawing is an empty one made on first access; a host or test may replace it or set it to null.
        public Document MdiActiveDocument { get { if (!_made) MdiActiveDocument = new Document(); return _active; } set { _made = true; if (value != null) Add(value); _active = value; } }
        public void Add(Document d) { if (_docs.Contains(d)) return; _docs.Add(d); DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d)); }
        public void Close(Document d) { if (!_docs.Remove(d)) return; if (_active == d) _active = null; DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(d.Name)); }
        public IEnumerator GetEnumerator() => _docs.ToArray().GetEnumerator();
    }


    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object AcadApplication => Core.Application.AcadApplication;
        public static Window MainWindow => Core.Application.MainWindow;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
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
        public static Window MainWindow { get; set; } = new Window();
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
        public IntPtr Handle { get; set; }
        public bool Focused { get; private set; }
        public void Focus() => Focused = true;
    }
}
