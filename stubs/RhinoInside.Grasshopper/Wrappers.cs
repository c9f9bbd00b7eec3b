// Stand-in for the Rhino.Inside.AutoCAD framework's colour, layer, linetype and selection-filter wrappers (Rhino.Inside.AutoCAD.Interop): plain stand-in, not the real product.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Rhino.Inside.AutoCAD.Interop
{
    public class AutocadColorWrapper : AutocadWrapperBase<Color>, IAutocadColor
    {
        public AutocadColorWrapper(Color color) : base(color) { }
        public static AutocadColorWrapper CreateByLayer() => new AutocadColorWrapper(Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256));
        public byte Red => AutocadObject.ColorValue.R;
        public byte Green => AutocadObject.ColorValue.G;
        public byte Blue => AutocadObject.ColorValue.B;
        public byte Alpha => AutocadObject.ColorValue.A;
        public bool IsEqualTo(IColor other) => other is AutocadColorWrapper w ? w.AutocadObject.Equals(AutocadObject) : other != null && other.Red == Red && other.Green == Green && other.Blue == Blue;
    }

    public class AutocadLayerTableRecordWrapper : AutocadDbObjectWrapper, IAutocadLayerTableRecord
    {
        public AutocadLayerTableRecordWrapper(LayerTableRecord record) : base(record) { }
        LayerTableRecord Record => (LayerTableRecord)AutocadObject;
        public string Name => Record.Name;
        public IAutocadColor Color => new AutocadColorWrapper(Record.Color);
        public IObjectId LineTypeId => new AutocadObjectIdWrapper(Record.LinetypeObjectId);
        public bool IsLocked => Record.IsLocked;

        // Adds a layer to the document's layer table inside the running transaction (or an own one); a layer keeps its
        // default colour when given ByLayer or ByBlock, and the continuous linetype when given none.
        public static IAutocadLayerTableRecord Create(AutocadDocument document, AutocadColorWrapper color, string name, IObjectId linetypeId)
        {
            var db = document.AutocadObject.Database;
            var top = db.TransactionManager.TopTransaction;
            var tr = top ?? db.TransactionManager.StartTransaction();
            try
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var record = new LayerTableRecord { Name = name, LinetypeObjectId = linetypeId == null || linetypeId.Unwrap().IsNull ? db.ContinuousLinetype : linetypeId.Unwrap() };
                if (color != null && !color.AutocadObject.IsByLayer && !color.AutocadObject.IsByBlock) record.Color = color.AutocadObject;
                table.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                if (top == null) tr.Commit();
                return new AutocadLayerTableRecordWrapper(record);
            }
            finally { if (top == null) tr.Dispose(); }
        }
    }

    public class AutocadLinetypeTableRecordWrapper : AutocadDbObjectWrapper, IAutocadLinetypeTableRecord
    {
        public AutocadLinetypeTableRecordWrapper(LinetypeTableRecord record) : base(record) { }
        public string Name => ((LinetypeTableRecord)AutocadObject).Name;
    }

    public class AutocadSelectionFilterWrapper : AutocadWrapperBase<SelectionFilter>, IAutocadSelectionFilterWrapper
    {
        public AutocadSelectionFilterWrapper(SelectionFilter filter) : base(filter) { }
    }
}

namespace Rhino.Inside.AutoCAD.GrasshopperLibrary
{
    using Rhino.Inside.AutoCAD.Interop;

    // Colour ports: a Grasshopper colour becomes a true colour of the drawing, and back.
    public static class ColorPortConversion
    {
        public static AutocadColorWrapper FromGhColour(GH_Colour colour) => colour == null ? null : new AutocadColorWrapper(Color.FromRgb(colour.Value.R, colour.Value.G, colour.Value.B));
        public static GH_Colour ToGhColour(IAutocadColor color) => color == null ? null : new GH_Colour(System.Drawing.Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
    }
}
