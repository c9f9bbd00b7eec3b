// Stand-in for the Rhino.Inside.AutoCAD framework's extension application (Rhino.Inside.AutoCAD.Applications, GrasshopperInstance): plain stand-in, not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Rhino.Inside.AutoCAD.Applications
{
    // The running extension; its active document is always the AutoCAD stand-in's active drawing.
    public class RhinoInsideAutoCadExtension : IRhinoInsideAutoCadApplication
    {
        public static RhinoInsideAutoCadExtension Application { get; set; } = new RhinoInsideAutoCadExtension();
        public IRhinoInsideManager RhinoInsideManager { get; } = new RhinoInsideManager();
        public List<string> Alerts { get; } = new List<string>();
        public void ShowAlertDialog(string message) { Alerts.Add(message); Console.Error.WriteLine(message); }
    }

    public class RhinoInsideManager : IRhinoInsideManager
    {
        public IAutoCadInstance AutoCadInstance { get; } = new AutoCadInstance();
        public IRhinoInstance RhinoInstance { get; } = new RhinoInstance();
        public IGrasshopperInstance GrasshopperInstance { get; } = new GrasshopperInstance();
    }

    public class AutoCadInstance : IAutoCadInstance
    {
        public IAutocadDocument ActiveDocument => Acad.DocumentManager.MdiActiveDocument is { } d ? new AutocadDocument(d) : null;
    }

    // Rhino's document is made on first validation when none is active.
    public class RhinoInstance : IRhinoInstance
    {
        public void ValidateRhinoDoc(RhinoInsideMode mode, IStartUpLogger logger) { if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null); }
    }
}

namespace Rhino.Inside.AutoCAD.Interop
{
    // Grasshopper inside AutoCAD: loads the component libraries found beside the framework and takes preview update requests.
    public class GrasshopperInstance : IGrasshopperInstance
    {
        public static string LibraryFolder { get; set; } = Path.GetDirectoryName(typeof(GrasshopperInstance).Assembly.Location);

        public void ValidateGrasshopperLibrary(IStartUpLogger logger)
        {
            try { Instances.ComponentServer.LoadLibraries(LibraryFolder); }
            catch (Exception e) { logger.LogError(e.Message); }
        }

        public void TriggerPreviewUpdate(IGH_DocumentObject documentObject) => documentObject.ExpirePreview(true);
    }
}
