using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AntiDebug;
using GartaNex.Entry;
using GartaNex.Entry.Services;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GartaNex.Tests
{
    /// <summary>
    /// Base of the tests behind the licence gate: an in-process AuthServer, a fresh COM menu
    /// stand-in; GartaNex.ini, the preview values and the process-wide state of menu, sentry and
    /// update flow are put back as they were found.
    /// </summary>
    public abstract class GateTestBase : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        protected static readonly string BinDir = Path.GetDirectoryName(typeof(GartaNexSettings).Assembly.Location);
        protected static readonly string Ini = Path.Combine(BinDir, "GartaNex.ini");
        private readonly string _iniBefore = File.Exists(Ini) ? File.ReadAllText(Ini) : null;
        private readonly object _appBefore = Acad.AcadApplication;
        private readonly object _menuBarBefore = Acad.GetSystemVariable("MENUBAR");
        private readonly bool _pointXBefore = PreviewLineWeightOverrule.Instance.PointXEnabled;
        private readonly int _pointSizeBefore = PreviewLineWeightOverrule.Instance.PointSizePixels;
        private protected readonly Server Srv;
        protected readonly List<string> Requests = new List<string>();
        protected readonly Autodesk.AutoCAD.Interop.AcadApplication App = new Autodesk.AutoCAD.Interop.AcadApplication();

        protected GateTestBase()
        {
            // AutoCAD goes idle between commands: notices still pending from earlier tests are written and dropped.
            Output.Capture(Acad.RaiseIdle);
            ResetProcessState();
            Srv = new Server();
            Srv.Auth.Log = p => { lock (Requests) Requests.Add(p); };
            Acad.AcadApplication = App;
            Acad.SetSystemVariable("MENUBAR", 0);
        }

        public virtual void Dispose()
        {
            Ui.CloseAll();
            Srv.Dispose();
            Output.Capture(Acad.RaiseIdle);
            SessionStore.DeleteSessionFile();
            try { File.Delete(UpdateClient.StagingPath); } catch { }
            if (_iniBefore != null) File.WriteAllText(Ini, _iniBefore); else File.Delete(Ini);
            ResetProcessState();
            Acad.AcadApplication = _appBefore;
            Acad.SetSystemVariable("MENUBAR", _menuBarBefore);
            PreviewLineWeightOverrule.Instance.ApplySettings(_pointXBefore, _pointSizeBefore);
        }

        protected static void SetStatic(Type t, string name, object value) => t.GetField(name, Any).SetValue(null, value);
        protected static object GetStatic(Type t, string name) => t.GetField(name, Any).GetValue(null);

        /// <summary>What a new process starts from: no ini cache, no update details, no menu, sentry or background check.</summary>
        protected static void ResetProcessState()
        {
            SetStatic(typeof(GartaNexSettings), "_iniCache", null);
            SetStatic(typeof(GartaNexSettings), "_rhinoRoot", null);
            foreach (var p in typeof(UpdateState).GetProperties(Any).Where(p => p.CanWrite))
                p.SetValue(null, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null);
            SetStatic(typeof(UpdateFlow), "_bgChecked", false);
            SetStatic(typeof(GartaNexMenu), "_installed", false);
            ((IDisposable)GetStatic(typeof(GartaNexAuth), "_sentryTimer"))?.Dispose();
            SetStatic(typeof(GartaNexAuth), "_sentryStarted", 0);
            SessionStore.SessionInvalidated -= (Action)Delegate.CreateDelegate(typeof(Action), typeof(GartaNexAuth).GetMethod("OnSessionInvalidated", Any));
        }

        protected int Count(string path) { lock (Requests) return Requests.Count(r => r.Contains(path)); }

        /// <summary>A cached session as the account tab and the sentry read it; no key can verify its token.</summary>
        protected void SaveSession() => SessionStore.SaveSession(new TaskRecord
        {
            Code = "a.b.c", Title = "someone", Description = Srv.Auth.Url,
            CreatedAt = DateTime.UtcNow.AddDays(1), StartedAt = DateTime.UtcNow,
        });

        protected static string Newer => (new Version(UpdateState.CurrentVersion).Major + 1) + ".0.0";

        /// <summary>Serves the zip and a manifest naming it; null fields are left out of the manifest.</summary>
        protected Dictionary<string, object> Publish(string version, byte[] zip, string notes = "修复若干问题", long? size = null, string sha = null)
        {
            var dir = Path.Combine(Srv.Folder, "gartanex", "updates");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "pkg.zip"), zip);
            var fields = new Dictionary<string, object>
            {
                ["version"] = version, ["notes"] = notes, ["url"] = "/gartanex/updates/pkg.zip",
                ["size"] = size ?? zip.Length, ["sha256"] = sha ?? UpdateCrypto.Sha256Hex(zip),
                // Signed with a key nobody here has: 256 arbitrary bytes.
                ["signature"] = Convert.ToBase64String(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray()),
            };
            WriteManifest(fields);
            return fields;
        }

        protected void WriteManifest(Dictionary<string, object> fields) =>
            File.WriteAllText(Path.Combine(Srv.Folder, "gartanex", "updates", "manifest.json"),
                AlneVia.MiniJson.Serialize(fields.Where(f => f.Value != null).ToDictionary(f => f.Key, f => f.Value)));

        /// <summary>An update package: files.json listing each file (path, sha256, size) and payload/&lt;path&gt;.</summary>
        protected static byte[] Package(Dictionary<string, string> files, Func<string, string> hashOf = null)
        {
            var list = files.Select(f => "{\"path\":\"" + f.Key + "\",\"sha256\":\"" + (hashOf?.Invoke(f.Key) ?? UpdateCrypto.Sha256Hex(Encoding.UTF8.GetBytes(f.Value)))
                + "\",\"size\":" + Encoding.UTF8.GetByteCount(f.Value) + "}");
            var mem = new MemoryStream();
            using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
            {
                Add(zip, "files.json", "{\"files\":[" + string.Join(",", list) + "]}");
                foreach (var f in files) Add(zip, "payload/" + f.Key, f.Value);
            }
            return mem.ToArray();
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }

        /// <summary>Answers every MessageBox while it runs (Mono's MessageBoxForm is a Form; its text is in msgbox_text) and records the texts.</summary>
        protected static Timer AnswerMessageBoxes(List<string> seen, DialogResult answer = DialogResult.OK)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
                {
                    lock (seen) seen.Add((string)box.GetType().GetField("msgbox_text", Any).GetValue(box));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            return timer;
        }
    }
}
