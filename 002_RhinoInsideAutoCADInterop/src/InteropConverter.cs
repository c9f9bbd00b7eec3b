using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Dim = Autodesk.AutoCAD.DatabaseServices.Dimension;

namespace Rhino.Inside.AutoCAD.Interop
{
  /// <summary>
  /// Extension methods that hand back the native AutoCAD object behind each wrapper interface.
  /// Every method hard-casts, so an implementation not derived from the expected wrapper base
  /// throws InvalidCastException instead of returning null.
  /// </summary>
  public static class InteropConverter
  {
    #region AutoCAD Conversions

    /// <summary>
    /// Gets the AutoCAD document from the given autocad document wrapper.
    /// </summary>
    public static Document Unwrap(this IAutocadDocument autocadDocument)
    {
      // Document wrappers derive from the non-disposable base, so the cast targets
      // AutocadWrapperBase and not the disposable one.
      return ((AutocadWrapperBase<Document>)autocadDocument).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD database from the given autocad database wrapper.
    /// </summary>
    public static Database Unwrap(this IAutocadDatabase autocadDatabase)
    {
      // Database wrappers use the disposable base; casting to AutocadWrapperBase here would fail
      // at runtime.
      return ((AutocadWrapperDisposableBase<Database>)autocadDatabase).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD object id from the given autocad objectId wrapper.
    /// </summary>
    public static ObjectId Unwrap(this IObjectId objectId)
    {
      return ((AutocadWrapperBase<ObjectId>)objectId).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD dbobject from the given autocad dbobject wrapper.
    /// </summary>
    public static DBObject UnwrapObject(this IDbObject dbObject)
    {
      // Every database-resident object is wrapped as DBObject, so this returns the base type and
      // callers downcast themselves.
      return ((AutocadWrapperDisposableBase<DBObject>)dbObject).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD transaction manager from the given autocad transaction manager wrapper.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.TransactionManager Unwrap(this IAutocadTransactionManager autocadTransactionManager)
    {
      return ((AutocadWrapperBase<Autodesk.AutoCAD.DatabaseServices.TransactionManager>)autocadTransactionManager).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD entity from the given autocad entity wrapper.
    /// </summary>
    public static Entity Unwrap(this IEntity entity)
    {
      // Entities are stored as DBObject in the wrapper, so the unwrap is two casts: first to the
      // wrapper, then to Entity. A wrapped non-entity object throws on the second cast.
      return (Entity) ((AutocadWrapperDisposableBase<DBObject>)entity).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD block table record wrapper
    /// </summary>
    public static BlockTableRecord Unwrap(this IAutocadBlockTableRecord autocadBlockTableRecord)
    {
      // Same DBObject-then-downcast pattern as entities; the wrapped object must really be a
      // BlockTableRecord.
      return (BlockTableRecord) ((AutocadWrapperDisposableBase<DBObject>)autocadBlockTableRecord).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD block reference wrapper
    /// </summary>
    public static BlockReference Unwrap(this IAutocadBlockReference autocadBlockReference)
    {
      return (BlockReference) ((AutocadWrapperDisposableBase<DBObject>)autocadBlockReference).AutocadObject;
    }

    /// <summary>
    /// Unwraps the layout to its native AutoCAD type.
    /// </summary>
    public static Layout Unwrap(this IAutocadLayout layout)
    {
      // A wrapped object that is not a Layout throws InvalidCastException on this downcast.
      return (Layout) ((AutocadWrapperDisposableBase<DBObject>)layout).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD LayerTableRecord wrapper
    /// </summary>
    public static LayerTableRecord Unwrap(this IAutocadLayerTableRecord layer)
    {
      return (LayerTableRecord) ((AutocadWrapperDisposableBase<DBObject>)layer).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD LineType wrapper
    /// </summary>
    public static LinetypeTableRecord Unwrap(this IAutocadLinetypeTableRecord autocadLinetypeTableRecord)
    {
      return (LinetypeTableRecord)((AutocadWrapperDisposableBase<DBObject>)autocadLinetypeTableRecord).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD SelectionFilter wrapper
    /// </summary>
    public static SelectionFilter Unwrap(this IAutocadSelectionFilterWrapper autocadSelectionFilterWrapper)
    {
      return ((AutocadWrapperBase<SelectionFilter>)autocadSelectionFilterWrapper).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD TypedValue wrapper
    /// </summary>
    public static TypedValue Unwrap(this ITypedValueWrapper typedValue)
    {
      // TypedValue is a struct, so the caller receives a copy; changing it does not alter the
      // wrapped value.
      return ((AutocadWrapperBase<TypedValue>)typedValue).AutocadObject;
    }

    /// <summary>
    /// Gets the AutoCAD <see cref="Color"/> from the given autocad color wrapper.
    /// </summary>
    public static Color Unwrap(this IAutocadColor color)
    {
      // This is AutoCAD's Color from the Colors namespace, not System.Drawing.Color.
      return ((AutocadWrapperBase<Color>)color).AutocadObject;
    }

    #endregion
  }
}
