/*
 * Takes a one-time snapshot of an AutoCAD color's red, green, blue and alpha bytes from its
 * ColorValue, and compares two colors channel by channel.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
  public class InternalColor : IColor
  {
    public InternalColor(Autodesk.AutoCAD.Colors.Color color)
    {
      // The bytes are read once here, so later changes to the source color don't reach this
      // object.
      Red = color.ColorValue.R;
      Green = color.ColorValue.G;
      Blue = color.ColorValue.B;
      Alpha = color.ColorValue.A;
    }

    public byte Red { get; }

    public byte Green { get; }

    public byte Blue { get; }

    public byte Alpha { get; }

    /// <summary>
    /// All four channels, alpha included, must match for the colors to count as equal.
    /// </summary>
    public bool IsEqualTo(IColor other)
    {
      return Red == other.Red &&
             Green == other.Green &&
             Blue == other.Blue &&
             Alpha == other.Alpha;
    }
  }
}
