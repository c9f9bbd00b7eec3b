// Stands in for AutoCAD's part of the start: NETLOAD of GartaNex.dll and the command line that runs its commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    static class Program
    {
        /// <summary>
        /// Names match in any case. A later registration of the same name replaces the earlier one,
        /// so on a clash the framework's command, registered second, wins.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly ApplicationContext Loop = new ApplicationContext();
        static Control _ui;
        static bool _inputDone;

        // AcadHost.exe [--server URL] [COMMAND ...]; more commands are read from standard input.
        [STAThread]
        static int Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var given = new List<string>();
            // A trailing "--server" with no value after it is kept as a command name. The ini
            // value is written before the plug-in is loaded.
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--server" && i + 1 < args.Length) SetIniValue(Path.Combine(dir, "GartaNex.ini"), "ServerUrl", args[++i]);
                else given.Add(args[i]);

            // NETLOAD: the plug-in from this folder, then the commands the framework registers itself.
            Register(Assembly.LoadFrom(Path.Combine(dir, "GartaNex.dll")));
            Register(typeof(Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadCommands).Assembly);

            Application.EnableVisualStyles();
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Console.WriteLine("Unhandled exception: " + e.Exception);
            Application.Idle += (s, e) =>
            {
                AcadApp.RaiseIdle();
                QuitWhenDone();
            };
            _ui = new Control();
            // Reading Handle creates the window handle on this thread, which the reader thread's
            // Invoke calls need.
            _ = _ui.Handle;
            new Thread(() => ReadCommands(given)) { IsBackground = true, Name = "command line" }.Start();
            Application.Run(Loop);
            return 0;
        }

        static void Register(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
                    Commands[a.GlobalName] = m;
        }

        // Runs on a background thread; every command runs on the UI thread, one after the other, as AutoCAD's command line does.
        static void ReadCommands(List<string> given)
        {
            foreach (var name in given)
            {
                Console.WriteLine("Command: " + name);
                // Invoke waits, so the next command is read only after this one has ended.
                _ui.Invoke((Action)(() => Run(name)));
            }
            while (true)
            {
                Console.Write("Command: ");
                string line = Console.ReadLine();
                if (line == null) break;
                if (Console.IsInputRedirected) Console.WriteLine(line);
                line = line.Trim();
                if (line.Length > 0) _ui.Invoke((Action)(() => Run(line)));
            }
            Console.WriteLine();
            // The program quits only once input is over and no form is open, so a form left open
            // by a command keeps it running.
            _ui.BeginInvoke((Action)(() => { _inputDone = true; QuitWhenDone(); }));
        }

        static void Run(string name)
        {
            if (!Commands.TryGetValue(name, out var method))
            {
                Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                return;
            }
            try { method.Invoke(null, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + name.ToUpperInvariant() + ": " + e.InnerException); }
            Console.Out.Flush();
        }

        static void QuitWhenDone()
        {
            if (_inputDone && Application.OpenForms.Count == 0) Loop.ExitThread();
        }

        // Writes or replaces KEY=VALUE in the ini file, keeping every other line.
        static void SetIniValue(string path, string key, string value)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            // For example, the line " serverurl = old" becomes "ServerUrl=URL"; only the first
            // matching line changes.
            int at = lines.FindIndex(l => l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) lines[at] = key + "=" + value; else lines.Add(key + "=" + value);
            File.WriteAllLines(path, lines);
        }
    }
}
