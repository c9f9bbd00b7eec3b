/*
 * Wraps each converted Solid3d in an AutocadEntityWrapper inside an EntitySet, and reports success
 * when at least one solid was supplied.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
  public class BrepConverterResult : IBrepConverterResult
  {
    public BrepConverterResult(List<Solid3d> solids)
    {
      ConvertedSolids = new EntitySet();

      foreach (var solid in solids)
      {
        var solidWrapper = new AutocadEntityWrapper(solid);
        ConvertedSolids.Add(solidWrapper);
      }

      // An empty list leaves an empty set and sets Success to false.
      Success = solids?.Count > 0;
    }

    // Properties
    public IEntitySet ConvertedSolids { get; }

    public bool Success { get; }
  }
}
