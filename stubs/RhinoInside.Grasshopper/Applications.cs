// Stand-in for the Rhino.Inside.AutoCAD framework's commands (Rhino.Inside.AutoCAD.Applications): plain stand-in, not the real product.
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Grasshopper;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Interop;

namespace Rhino.Inside.AutoCAD.Applications
{
    public class RhinoInsideAutoCadCommands
    {
        [CommandMethod("GRASSHOPPER")]
        public static void GRASSHOPPER() => Launch("GRASSHOPPER", RhinoInsideMode.Grasshopper);

        [CommandMethod("RHINO")]
        public static void RHINO() => Launch("RHINO", RhinoInsideMode.Rhino);

        // The interop layer's launcher starts the core, the document and the Grasshopper libraries; the command then shows the Rhino window
        // (Rhino mode), waits for the splash and closes it.
        static void Launch(string command, RhinoInsideMode mode)
        {
            var application = RhinoInsideAutoCadExtension.Application ??= new RhinoInsideAutoCadExtension();
            var launcher = new RhinoLauncher(application);
            launcher.Launch(mode);
            launcher.WaitForSplashCompletion(3000);
            if (mode == RhinoInsideMode.Rhino) launcher.ShowRhinoWindow();
            launcher.CloseLoadingScreen();
            var server = Instances.ComponentServer;
            Write($"\n{command}: Rhino core loaded={RhinoCoreExtension.IsRhinoCoreLoaded}, Rhino document={(Rhino.RhinoDoc.ActiveDoc != null ? "open" : "none")}, " +
                  $"Rhino window visible={RhinoCoreExtension.Instance.WindowManager.IsVisible}, Grasshopper libraries=[{string.Join(", ", server.Libraries.Select(l => l.Name))}], components={server.ObjectProxies.Count}\n");
        }

        static void Write(string line) => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(line);
    }
}
