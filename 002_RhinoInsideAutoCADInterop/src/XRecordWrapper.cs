/*
 * Wraps an AutoCAD Xrecord and, when it is built, copies the record's result buffer into a list of
 * type code and value pairs that is exposed read-only as Data. ExtractData reads the buffer once,
 * copies each TypedValue and then disposes the buffer. ShallowClone builds a new wrapper from the
 * same Xrecord, so the data is read and copied again.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Geometry;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Rhino.Inside.AutoCAD.Services;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Display;

namespace Rhino.Inside.AutoCAD.Interop
{
  public class XRecordWrapper : AutocadDbObjectWrapper, IXRecord
  {
    #region Build
    public XRecordWrapper(Xrecord xrecord) : base(xrecord)
    {
      _xrecord = xrecord;
      // The snapshot is taken only here, so later edits to the Xrecord's data don't show up in
      // this wrapper.
      _data = ExtractData(xrecord);
    }
    
    private static List<(short TypeCode, object Value)> ExtractData(Xrecord xrecord)
    {
      var entries = new List<(short TypeCode, object Value)>();

    
      //copy the data to bypass that only once deserialization occurs
      if(!(xrecord.Data is ResultBuffer data))
      {
        // A record with no buffer gives an empty list rather than null, so Data is never null.
        return entries;
      }

      var iterator = data.GetEnumerator();
      while (iterator.MoveNext())
      {
        TypedValue entry = iterator.Current;

        entries.Add((entry.TypeCode, entry.Value));
      }
      // Data hands out a new buffer on each read; its values are copied, so it is released here.
      data.Dispose();

      return entries;
    }

    #endregion
    public IXRecord ShallowClone()
    {
      // Passes the same Xrecord rather than a copy, so both wrappers refer to one database object
      // and only the extracted list is new.
      return new XRecordWrapper(_xrecord);
    }

    #region private members

    private readonly Xrecord _xrecord;
    private readonly List<(short TypeCode, object Value)> _data;

    #region Other
    /// <summary>
    /// Entries keep the buffer's order, so each type code stays next to the value it had in the
    /// record.
    /// </summary>
    public IReadOnlyList<(short TypeCode, object Value)> Data => _data;
    #endregion
    #endregion
  }
}
