/*
 * Registers AutoCAD commands in the GARTANEX_COMMANDS group: two start Grasshopper or Rhino
 * through Rhino.Inside, one opens a web page, and one runs an update. Every command except the
 * website one returns early when the authorization check fails. The launch commands install the
 * menu before starting the host, then start the sentry and a background update check afterwards.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using GartaNex.Entry.Services;

namespace GartaNex.Entry
{
    public class GartaNexCommands
    {
        [CommandMethod("GARTANEX_COMMANDS", "WBGH", CommandFlags.Modal)]
        public static void LaunchGrasshopper()
        {
            if (!GartaNexAuth.EnsureAuthorized()) return;

            // Only the Grasshopper command installs this, and it runs before GRASSHOPPER() is
            // called.
            GartaNexCanvasEditPasteFix.Install();
            GartaNexMenu.EnsureInstalled();
            Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadCommands.GRASSHOPPER();
            GartaNexAuth.StartSentry();
            UpdateFlow.CleanupAndBackgroundCheck();
        }

        [CommandMethod("GARTANEX_COMMANDS", "WBRHINO", CommandFlags.Modal)]
        public static void WB_RHINO()
        {
            if (!GartaNexAuth.EnsureAuthorized()) return;

            GartaNexMenu.EnsureInstalled();
            Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadCommands.RHINO();
            GartaNexAuth.StartSentry();
            UpdateFlow.CleanupAndBackgroundCheck();
        }

        [CommandMethod("GARTANEX_COMMANDS", "WBCADWEBSITE", CommandFlags.Modal)]
        public static void WB_WEBSITE()
        {
            try
            {
                // UseShellExecute lets the shell open the address with its default handler; any
                // exception is swallowed, so a failure leaves the command doing nothing.
                Process.Start(new ProcessStartInfo { FileName = "https://www.vendor.example", UseShellExecute = true });
            }
            catch
            {
                // Ignore
            }
        }

        [CommandMethod("GARTANEX_COMMANDS", "WBCADUPDATE", CommandFlags.Modal)]
        public static void WB_UPDATE()
        {
            if (!GartaNexAuth.EnsureAuthorized()) return;
            UpdateFlow.RunInteractive();
        }
    }
}
