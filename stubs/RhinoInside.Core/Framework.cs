// Stand-in for the Rhino.Inside.AutoCAD framework's preview data, converters, units and Rhino core (Rhino.Inside.AutoCAD.Interop): plain stand-in, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
    public class ColoredPreviewMesh
    {
        public ColoredPreviewMesh(Mesh mesh, System.Drawing.Color color) { Mesh = mesh; Color = color; }
        public Mesh Mesh { get; }
        public System.Drawing.Color Color { get; }
    }

    // The collected preview geometry; the factory and the selection state are not needed to hold it.
    public class GrasshopperPreviewData : IGrasshopperPreviewData
    {
        public GrasshopperPreviewData(IRhinoConvertibleFactory rhinoConvertibleFactory, bool isSelected) { }

        public List<Curve> Wires { get; } = new List<Curve>();
        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Point> Points { get; } = new List<Point>();
        public List<TextEntity> Texts { get; } = new List<TextEntity>();
        public List<Dimension> Dimensions { get; } = new List<Dimension>();
        public List<Leader> Leaders { get; } = new List<Leader>();
        public List<ColoredPreviewMesh> ColoredMeshes { get; } = new List<ColoredPreviewMesh>();
    }

    public abstract class RhinoConvertibleStandIn<T> : IRhinoConvertibleTyped<T> where T : GeometryBase
    {
        protected RhinoConvertibleStandIn(T rhinoGeometry) { RhinoGeometry = rhinoGeometry; }
        public T RhinoGeometry { get; }
        public abstract List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager);
        public List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager, IGeometryPreviewSettings previewSettings)
        {
            var entities = Convert(autocadTransactionManager);
            foreach (var entity in entities) previewSettings.ApplyTo(entity);
            return entities;
        }
    }

    public class RhinoConvertibleSurface : RhinoConvertibleStandIn<Surface>
    {
        public RhinoConvertibleSurface(Surface rhinoGeometry) : base(rhinoGeometry) { }
        public override List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager)
        {
            var brep = RhinoGeometry?.ToBrep();
            return brep == null ? new List<IEntity>() : brep.ToAutocadNurbSurfaces().Select(s => (IEntity)new AutocadEntityWrapper(s)).ToList();
        }
    }

    public class RhinoConvertibleText : RhinoConvertibleStandIn<TextEntity>
    {
        public RhinoConvertibleText(TextEntity rhinoGeometry) : base(rhinoGeometry) { }
        public override List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager)
            => RhinoGeometry == null ? new List<IEntity>() : new List<IEntity> { new AutocadEntityWrapper(RhinoGeometry.ToAutocadMText()) };
    }

    // Lengths between the drawing and the Rhino model; Scale is Rhino units per drawing unit (1 when both use the same units).
    public static class UnitConverter
    {
        public static double Scale { get; set; } = 1.0;
        public static double ToRhinoLength(double autocadLength) => autocadLength * Scale;
        public static double ToAutoCadLength(double rhinoLength) => rhinoLength / Scale;
    }

    public class StartUpLogger : IStartUpLogger
    {
        readonly List<string> _errors = new List<string>();
        public bool HasError => _errors.Count > 0;
        public string GetLastErrorMessage() => _errors.LastOrDefault() ?? string.Empty;
        public void LogError(string message) => _errors.Add(message);
    }

    public class RhinoWindowManager
    {
        public bool IsVisible { get; private set; }
        public void ShowWindow() => IsVisible = true;
    }

    // The Rhino core inside AutoCAD: loading it is bookkeeping here; the document and Grasshopper are validated by their instances.
    public class RhinoCoreExtension
    {
        static RhinoCoreExtension _instance;
        public static RhinoCoreExtension Instance => _instance ?? (_instance = new RhinoCoreExtension());
        public static bool IsRhinoCoreLoaded { get; private set; }

        public IStartUpLogger StartUpLogger { get; } = new StartUpLogger();
        public RhinoWindowManager WindowManager { get; } = new RhinoWindowManager();

        public void ValidateRhinoCore()
        {
            if (StartUpLogger.HasError) throw new InvalidOperationException(StartUpLogger.GetLastErrorMessage());
            IsRhinoCoreLoaded = true;
        }
    }
}
