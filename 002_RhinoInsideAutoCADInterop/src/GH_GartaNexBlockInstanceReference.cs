/*
 * Wraps a block instance reference as Grasshopper goo; validity and duplication both read the
 * wrapped instance's transform and definition id.
 */
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;

namespace Rhino.Inside.AutoCAD.Interop
{
  sealed class GH_GartaNexBlockInstanceReference : GH_InstanceReference
  {
    public GH_GartaNexBlockInstanceReference
    (
      InstanceReferenceGeometry geometry,
      ModelInstanceDefinition definition
    )
    : base(geometry, definition) { }

    public override bool IsValid
    {
      get
      {
        var instance = Value;
        if (instance is null) return false;

        var xform = instance.Xform;
        // An all-zero transform collapses the instance to a point, so it is rejected before the
        // general validity check.
        if (xform == Transform.ZeroTransformation) return false;

        return xform.IsValid;
      }
    }

    /// <summary>
    /// Routing through DuplicateGeometry keeps copies as this subclass.
    /// </summary>
    public override IGH_Goo Duplicate() => DuplicateGeometry();

    public override IGH_GeometricGoo DuplicateGeometry()
    {
      var instance = Value;
      // With no value there is nothing to rebuild from.
      if (instance is null) return base.DuplicateGeometry();

      return new GH_GartaNexBlockInstanceReference
      (
        new InstanceReferenceGeometry(instance.ParentIdefId, instance.Xform),
        InstanceDefinition
      );
    }
  }
}
