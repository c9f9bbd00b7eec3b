using System;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
  /// <summary>
  /// Carries one brep and the callback that receives its conversion result. No conversion happens
  /// here.
  /// </summary>
  public class BrepConverterRequest : IBrepConverterRequest
  {
    // Brep to convert
    public Brep BrepToConvert { get; }

    // What happens after the brep is converted
    public Func<IBrepConverterResult, bool> Callback { get; }

    // Constructor
    public BrepConverterRequest(Brep brep, Func<IBrepConverterResult, bool> callback, IBakeSettings settings = null)
    {
      BrepToConvert = brep;
      Callback = callback;
      // Settings stays null when omitted.
      Settings = settings;
    }

    // Other
    public IBakeSettings Settings { get; }
  }
}
