using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AuthServerStub;
using Xunit;

// WinForms under Mono wants one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GartaNex.Tests
{
    internal static class Ui
    {
        /// <summary>Pumps the message loop until the condition holds or the time runs out.</summary>
        public static bool Pump(Func<bool> until, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!until())
            {
                // The condition is checked before the deadline, so a timeout returns false rather
                // than throwing.
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        /// <summary>
        /// First throws when nothing matches.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
            All(root).OfType<T>().First(c => match == null || match(c));

        public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

        /// <summary>While a modal dialog of type T runs, hands it to the action (once).</summary>
        public static System.Windows.Forms.Timer OnDialog<T>(Action<T> action) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Only visible forms count, so a dialog that exists but is not yet shown is
                // skipped.
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                // Stop before running the action: the action may block in a nested message loop,
                // and a still-running timer would hand the same dialog to it again.
                timer.Stop();
                action(form);
            };
            timer.Start();
            return timer;
        }

        public static void CloseAll()
        {
            // ToList copies the forms first, because Dispose removes each one from OpenForms while
            // it is being enumerated.
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        }
    }

    /// <summary>stubs/AuthServer in-process, with GartaNex.ini's ServerUrl pointing at it.</summary>
    internal sealed class Server : IDisposable
    {
        public readonly AuthServer Auth;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gnx-srv-" + Guid.NewGuid().ToString("N"));

        public Server()
        {
            Directory.CreateDirectory(Folder);
            // The stub must start first, since its Url is only known afterwards.
            Auth = AuthServer.Start(Folder);
            GartaNexSettings.SaveValues(new Dictionary<string, string> { ["ServerUrl"] = Auth.Url });
            AntiDebug.SessionStore.DeleteSessionFile();
        }

        public void Dispose()
        {
            Auth.Dispose();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    internal static class Output
    {
        /// <summary>Runs the action and returns what it wrote to the console (Editor.WriteMessage).</summary>
        public static string Capture(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The finally restores the console even when the action throws, so later tests don't
            // write into this writer.
            try { action(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
