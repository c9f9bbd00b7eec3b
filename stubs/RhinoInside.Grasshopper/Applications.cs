// Stand-in for the Rhino.Inside.AutoCAD framework's commands (Rhino.Inside.AutoCAD.Applications): plain stand-in.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Rhino.Inside.AutoCAD.Applications
{
    public class RhinoInsideAutoCadCommands
    {
        [CommandMethod("GRASSHOPPER")]
        public static void GRASSHOPPER() => Write("\nGRASSHOPPER: Grasshopper launch requested (stand-in).\n");

        [CommandMethod("RHINO")]
        public static void RHINO() => Write("\nRHINO: Rhino window requested (stand-in).\n");

        static void Write(string line) => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(line);
    }
}
