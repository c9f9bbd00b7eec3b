/*
 * Turns Rhino geometry into lists of wrapped AutoCAD entities for preview or baking. The factory
 * picks a converter from the geometry's ObjectType, and for annotations from its runtime type.
 * Most converters derive from a generic base whose Convert calls the subclass's ConvertGeometry
 * and then may apply preview settings to each resulting entity. The colored-mesh converter stands
 * apart: it emits one opaque Solid per triangle and registers each one in ColoredPreviewRegistry.
 * Leader conversion tries an MLeader first and falls back to the leader's curve, and
 * RhinoConvertibleSet gathers converters for enumeration.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using System.Collections.Generic;
using Curve = Rhino.Geometry.Curve;
using Dimension = Rhino.Geometry.Dimension;
using Hatch = Rhino.Geometry.Hatch;
using Leader = Rhino.Geometry.Leader;
using Surface = Rhino.Geometry.Surface;
using Dim = Autodesk.AutoCAD.DatabaseServices.Dimension;

namespace Rhino.Inside.AutoCAD.Interop
{
  /// <summary>
  /// Template base: subclasses supply only ConvertGeometry, and both public Convert overloads route
  /// through it, so the wrapping logic lives in one place per geometry kind.
  /// </summary>
  public abstract class RhinoConvertibleBase<TRhinoType> : IRhinoConvertibleTyped<TRhinoType> where TRhinoType : GeometryBase
  {
    public TRhinoType RhinoGeometry { get; }

    protected RhinoConvertibleBase(TRhinoType rhinoGeometry)
    {
      RhinoGeometry = rhinoGeometry;
    }

    /// <summary>
    /// Converts first and then runs previewSettings.ApplyTo on every produced entity in order,
    /// returning the same list; an empty conversion result means no settings are applied.
    /// </summary>
    public List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager, IGeometryPreviewSettings previewSettings)
    {
      List<IEntity> entities = ConvertGeometry(autocadTransactionManager);
      foreach (IEntity entity in entities)
      {
        previewSettings.ApplyTo(entity);
      }

      return entities;
    }

    /// <summary>
    /// Bare conversion with no preview settings, so the entities keep whatever properties
    /// ConvertGeometry gave them.
    /// </summary>
    public List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager)
    {
      return ConvertGeometry(autocadTransactionManager);
    }

    protected abstract List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager);
  }

  public class RhinoConvertibleBrep : RhinoConvertibleBase<Brep>
  {
    public RhinoConvertibleBrep(Brep rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A Brep can yield several NURBS surfaces; each becomes its own wrapper, so the list length
      // follows the surface count.
      Autodesk.AutoCAD.DatabaseServices.NurbSurface[] autocadNurbSurfaces = RhinoGeometry.ToAutocadNurbSurfaces();
      var entities = new List<IEntity>();
      foreach (var autocadNurbSurface in autocadNurbSurfaces)
      {
        var entity = new AutocadEntityWrapper(autocadNurbSurface);
        entities.Add(entity);
      }

      return entities;
    }
  }

  /// <summary>
  /// Converts a mesh into one colored <see cref="Autodesk.AutoCAD.DatabaseServices.Solid"/> per triangle, each
  /// registered in the <see cref="ColoredPreviewRegistry"/>. Meshes above the face cap are skipped.
  /// </summary>
  public class RhinoConvertibleColoredMesh : IRhinoConvertibleTyped<Mesh>
  {
    /// <summary>
    /// Implements the interface directly rather than the base, so it has its own Convert pair and
    /// no ConvertGeometry.
    /// </summary>
    public Mesh RhinoGeometry { get; }

    // Meshes with more faces than this are skipped to keep the entity count bounded.
    private const int MaxSolidTriangles = 4000;

    /// <summary>
    /// Only the R, G and B channels are read; the alpha of this color has no effect on the output.
    /// </summary>
    private readonly System.Drawing.Color _color;

    public RhinoConvertibleColoredMesh(Mesh rhinoGeometry, System.Drawing.Color color)
    {
      RhinoGeometry = rhinoGeometry;
      _color = color;
    }

    /// <summary>
    /// The previewSettings argument is ignored, so the color and transparency set in WrapSolid stay
    /// as they are.
    /// </summary>
    public List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager, IGeometryPreviewSettings previewSettings) => Convert(autocadTransactionManager);

    public List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager)
    {
      var entities = new List<IEntity>();
      var mesh = RhinoGeometry;
      // Returns an empty list for a null mesh, a mesh with no faces, or one above the cap. The cap
      // counts faces, not solids, so 4000 quads pass and produce 8000 Solids.
      if (mesh is null || mesh.Faces.Count == 0 || mesh.Faces.Count > MaxSolidTriangles)
        return entities;

      var cadColor = Autodesk.AutoCAD.Colors.Color.FromRgb(_color.R, _color.G, _color.B);
      // In AutoCAD's Transparency, an alpha byte of 255 means fully opaque.
      var noAlpha = new Autodesk.AutoCAD.Colors.Transparency((byte)255); // fully opaque

      for (int i = 0; i < mesh.Faces.Count; i++)
      {
        var face = mesh.Faces.GetFace(i);
        var pa = ToCadPoint(mesh.Vertices[face.A]);
        var pb = ToCadPoint(mesh.Vertices[face.B]);
        var pc = ToCadPoint(mesh.Vertices[face.C]);
        entities.Add(WrapSolid(new Autodesk.AutoCAD.DatabaseServices.Solid(pa, pb, pc), cadColor, noAlpha));
        // A quad A-B-C-D is split along the A–C diagonal into triangles A-B-C and A-C-D, so every
        // face gives one or two Solids.
        if (face.IsQuad) // second half of the quad
        {
          var pd = ToCadPoint(mesh.Vertices[face.D]);
          entities.Add(WrapSolid(new Autodesk.AutoCAD.DatabaseServices.Solid(pa, pc, pd), cadColor, noAlpha));
        }
      }
      return entities;
    }

    /// <summary>
    /// Mesh vertices are single-precision Point3f; they are widened to a Rhino Point3d before the
    /// existing Point3d-to-AutoCAD conversion is used.
    /// </summary>
    private static Autodesk.AutoCAD.Geometry.Point3d ToCadPoint(Rhino.Geometry.Point3f vertex) =>
      new Rhino.Geometry.Point3d(vertex.X, vertex.Y, vertex.Z).ToAutocadPoint3d();

    /// <summary>Colors and registers a Solid, then wraps it for the preview pipeline.</summary>
    private static IEntity WrapSolid(Autodesk.AutoCAD.DatabaseServices.Solid solid, Autodesk.AutoCAD.Colors.Color cadColor, Autodesk.AutoCAD.Colors.Transparency alpha)
    {
      solid.Color = cadColor;
      solid.Transparency = alpha;
      // Register silently skips disposed entities. Once registered, a Solid stays in the registry
      // until Unregister is called or Contains finds it disposed.
      ColoredPreviewRegistry.Register(solid);
      return new AutocadEntityWrapper(solid);
    }
  }

  public class RhinoConvertibleCurve : RhinoConvertibleBase<Curve>
  {
    public RhinoConvertibleCurve(Curve rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A single Rhino curve may map to several AutoCAD curves, and each one gets its own wrapper.
      IList<Autodesk.AutoCAD.DatabaseServices.Curve> autocadCurves = RhinoGeometry.ToAutocadCurves();
      var entities = new List<IEntity>();
      foreach (var autocadCurve in autocadCurves)
      {
        var entity = new AutocadEntityWrapper(autocadCurve);
        entities.Add(entity);
      }

      return entities;
    }
  }

  public class RhinoConvertibleDimension : RhinoConvertibleBase<Rhino.Geometry.Dimension>
  {
    public RhinoConvertibleDimension(Rhino.Geometry.Dimension rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A null result means the dimension could not be mapped, and an empty list is returned.
      Dim? cadDim = RhinoGeometry.ToAutocadDimension();

      if (cadDim == null)
        return new List<IEntity>();

      try
      {
        // With the concrete wrapper, the dimension takes that database's defaults and current
        // dimension style and then regenerates its layout. Otherwise only the parameterless
        // SetDatabaseDefaults runs, which uses the working database.
        if (autocadTransactionManager is AutocadTransactionManagerWrapper txWrapper)
        {
          cadDim.SetDatabaseDefaults(txWrapper.Database);
          cadDim.DimensionStyle = txWrapper.Database.Dimstyle;
          cadDim.GenerateLayout();
        }
        else
        {
          cadDim.SetDatabaseDefaults();
        }
      }
      catch
      {
        // Database defaults are best-effort during preview.
      }

      // Any exception above is swallowed, so the dimension is still returned, possibly without a
      // generated layout.
      return new List<IEntity>(1) { new AutocadEntityWrapper(cadDim) };
    }
  }

  public class RhinoConvertibleExtrusion : RhinoConvertibleBase<Extrusion>
  {
    public RhinoConvertibleExtrusion(Extrusion rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // Unlike the other converters, this call receives the transaction manager, and it may return
      // several Solid3d objects.
      Autodesk.AutoCAD.DatabaseServices.Solid3d[] autocadSolid3ds = RhinoGeometry.ToAutocadSolid3ds(autocadTransactionManager);
      var entities = new List<IEntity>();
      foreach (var autocadSolid3d in autocadSolid3ds)
      {
        var entity = new AutocadEntityWrapper(autocadSolid3d);
        entities.Add(entity);
      }

      return entities;
    }
  }

  public class RhinoConvertibleFactory : IRhinoConvertibleFactory
  {
    public RhinoConvertibleFactory() {}

    public bool MakeConvertible<TRhinoType>(TRhinoType rhinoGeometry, out IRhinoConvertible result) where TRhinoType : GeometryBase
    {
      // Dispatch goes by ObjectType, and the argument is then cast with as. Each branch sets
      // result and returns true.
      switch (rhinoGeometry.ObjectType)
      {
        case ObjectType.Curve:
          result = new RhinoConvertibleCurve(rhinoGeometry as Curve);
          return true;
        case ObjectType.Point:
          result = new RhinoConvertiblePoint(rhinoGeometry as Point);
          return true;
        case ObjectType.Mesh:
          result = new RhinoConvertibleMesh(rhinoGeometry as Mesh);
          return true;
        case ObjectType.SubD:
          result = new RhinoConvertibleSubD(rhinoGeometry as SubD);
          return true;
        case ObjectType.Brep:
          result = new RhinoConvertibleBrep(rhinoGeometry as Brep);
          return true;
        case ObjectType.Extrusion:
          result = new RhinoConvertibleExtrusion(rhinoGeometry as Extrusion);
          return true;
        case ObjectType.Surface:
          result = new RhinoConvertibleSurface(rhinoGeometry as Surface);
          return true;
        case ObjectType.Hatch:
          result = new RhinoConvertibleHatch(rhinoGeometry as Hatch);
          return true;
        case ObjectType.Annotation:
          // Annotation objects are matched on their runtime type. Any annotation that is not text,
          // a dimension or a leader gives false with a null result.
          switch (rhinoGeometry as AnnotationBase)
          {
            case TextEntity textEntity:
              result = new RhinoConvertibleText(textEntity);
              return true;
            case Dimension dimension:
              result = new RhinoConvertibleDimension(dimension);
              return true;
            case Leader leader:
              result = new RhinoConvertibleLeader(leader);
              return true;
            default:
              result = null;
              return false;
          }
        // Any other object type is reported as not convertible, with result set to null.
        default:
          result = null;
          return false;
      }
    }
  }

  public class RhinoConvertibleHatch : RhinoConvertibleBase<Hatch>
  {
    public RhinoConvertibleHatch(Hatch rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A null hatch from the conversion produces an empty list rather than a null entry.
      Autodesk.AutoCAD.DatabaseServices.Hatch? cadHatch = RhinoGeometry.ToAutocadHatch(autocadTransactionManager);

      if (cadHatch == null)
      {
        return new List<IEntity>();
      }

      var entity = new AutocadEntityWrapper(cadHatch);
      return new List<IEntity>() { entity };
    }
  }

  public class RhinoConvertibleLeader : RhinoConvertibleBase<Leader>
  {
    public RhinoConvertibleLeader(Leader rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // Prefer an MLeader; fall back to the leader's curve.
      try
      {
        Autodesk.AutoCAD.DatabaseServices.MLeader? cadLeader = RhinoGeometry.ToAutocadMLeader();
        if (cadLeader != null)
        {
          try
          {
            // The database comes from the wrapper when possible; otherwise the active document's
            // database is used, which may be null when no document is open.
            Autodesk.AutoCAD.DatabaseServices.Database? db = autocadTransactionManager is AutocadTransactionManagerWrapper txWrapper
              ? txWrapper.Database
              : Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null)
            {
              // The order matters: database defaults are set first, and the leader's own
              // attributes are reapplied afterwards, so the Rhino values override the defaults.
              cadLeader.SetDatabaseDefaults(db);
              // Re-apply the leader's own attributes after the database defaults.
              cadLeader.ReapplyLeaderAttributes(RhinoGeometry);
  // Apply the leader resources before the preview is added.
  Autodesk.AutoCAD.DatabaseServices.Transaction? tx = db.TransactionManager.TopTransaction;
  // Leader resources are applied only while a top transaction is open. Without one, the MLeader
  // keeps just the defaults and the reapplied attributes.
  if (tx != null)
    Rhino.Inside.AutoCAD.Interop.AutocadLeaderResources.ApplyToMLeader(cadLeader, RhinoGeometry, db, tx, false);
            }
            else
            {
              cadLeader.SetDatabaseDefaults();
              cadLeader.ReapplyLeaderAttributes(RhinoGeometry);
            }
          }
          catch (System.Exception e)
          {
            // A failure while setting defaults or resources is only logged, and the partly set
            // MLeader is still returned.
            CurveUpdateLogPublic.Write($"LeaderPreview: defaults/resource failed {e.GetType().Name}: {e.Message}");
          }
          return new List<IEntity>(1) { new AutocadEntityWrapper(cadLeader) };
        }
      }
      catch (System.Exception e)
      {
        // If ToAutocadMLeader throws or returns null, control falls through to the curve fallback
        // below.
        CurveUpdateLogPublic.Write($"LeaderPreview: ToAutocadMLeader failed {e.GetType().Name}: {e.Message}");
      }

      // Without a leader curve the fallback has nothing to draw, so the result is an empty list.
      NurbsCurve? curve = RhinoGeometry.Curve;
      if (curve is null)
      {
        return new List<IEntity>();
      }

      IList<Autodesk.AutoCAD.DatabaseServices.Curve> autocadCurves = curve.ToAutocadCurves();
      var entities = new List<IEntity>();
      foreach (var autocadCurve in autocadCurves)
      {
        // Null entries from the curve conversion are skipped rather than wrapped.
        if (autocadCurve == null)
        {
          continue;
        }

        entities.Add(new AutocadEntityWrapper(autocadCurve));
      }

      return entities;
    }

    /// <summary>
    /// Creates the AutoCAD MLeader for a Leader being baked, with the leader resources applied.
    /// </summary>
    public List<IEntity> ConvertForBake(IAutocadTransactionManager autocadTransactionManager)
    {
      // Unlike the preview path, baking has no curve fallback: a null MLeader gives an empty list.
      Autodesk.AutoCAD.DatabaseServices.MLeader? cadLeader = RhinoGeometry.ToAutocadMLeader();
      if (cadLeader == null)
      {
        return new List<IEntity>();
      }

      try
      {
        Autodesk.AutoCAD.DatabaseServices.Database? db = autocadTransactionManager is AutocadTransactionManagerWrapper wrapper
          ? wrapper.Database
          : Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        // Resources are applied only when both a database and a top transaction exist. No
        // SetDatabaseDefaults call is made on this path.
        var tx = db?.TransactionManager.TopTransaction;
        if (db != null && tx != null)
          AutocadLeaderResources.ApplyToMLeader(cadLeader, RhinoGeometry, db, tx, true);
      }
      catch (System.Exception e)
      {
        // A failed resource application is logged, and the MLeader is still returned for baking.
        CurveUpdateLogPublic.Write($"LeaderBake: resource apply failed {e.GetType().Name}: {e.Message}");
      }

      return new List<IEntity>(1) { new AutocadEntityWrapper(cadLeader) };
    }
  }

  public class RhinoConvertibleMesh : RhinoConvertibleBase<Mesh>
  {
    public RhinoConvertibleMesh(Mesh rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A mesh becomes a single SubDMesh entity, so this list always holds exactly one wrapper.
      var entity = new AutocadEntityWrapper(RhinoGeometry.ToAutocadSubDMesh());
      return new List<IEntity>() { entity };
    }
  }

  public class RhinoConvertiblePoint : RhinoConvertibleBase<Point>
  {
    public RhinoConvertiblePoint(Point rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // The point is created with a thickness of 10 drawing units.
      var pointEntity = new DBPoint(RhinoGeometry.Location.ToAutocadPoint3d())
      {
        Thickness = 10d
      };
      var entity = new AutocadEntityWrapper(pointEntity);
      return new List<IEntity>(1) { entity };
    }
  }

  public class RhinoConvertibleSet : IRhinoConvertibleSet
  {
    private readonly List<IRhinoConvertible> _set = new List<IRhinoConvertible>();

    /// <summary>
    /// True once at least one converter has been added; the set never removes entries.
    /// </summary>
    public bool Any => _set.Count > 0;

    public void Add(IRhinoConvertible convertible)
    {
      _set.Add(convertible);
    }

    /// <summary>
    /// Enumerates converters in the order they were added, duplicates included.
    /// </summary>
    public IEnumerator<IRhinoConvertible> GetEnumerator()
    {
      return _set.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  public class RhinoConvertibleSubD : RhinoConvertibleBase<SubD>
  {
    public RhinoConvertibleSubD(SubD rhinoGeometry) : base(rhinoGeometry) {}

    protected override List<IEntity> ConvertGeometry(IAutocadTransactionManager autocadTransactionManager)
    {
      // A SubD is converted the same way as a plain mesh: into one SubDMesh wrapper.
      var entity = new AutocadEntityWrapper(RhinoGeometry.ToAutocadSubDMesh());
      return new List<IEntity>() { entity };
    }
  }
}
