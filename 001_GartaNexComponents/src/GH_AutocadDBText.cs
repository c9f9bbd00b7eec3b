/*
 * Wraps an AutoCAD single-line text entity as a Grasshopper value, converting it to and from a
 * Rhino TextEntity through GartaNexAnnotationConverters so it can be previewed in Rhino and
 * AutoCAD viewports. Casts to the MText goo or to a bare MText go through ConvertToMText, so
 * MText-only components can accept this value. The Rhino preview draws the converted TextEntity
 * and can first log its placement to a file when the log gate is enabled.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    // AutoCAD 单行文字（DBText）的 Grasshopper Goo。
    //
    // 【与 GH_AutocadText 的关系】
    // - GH_AutocadText 是 MText 的 Goo（基类 GH_AutocadGeometricGoo<MText, ...>）
    // - 本类是 DBText 的 Goo（基类 GH_AutocadGeometricGoo<DBText, ...>），是一棵独立的类型树
    // - 通过 CastToAdditional 转换为 GH_AutocadText 或 MText，
    //   让只处理 MText 的组件也能使用本 Goo
    //
    // 【文字内容映射】
    // DBText → MText：AutocadTextExtensions.ConvertToMText
    public class GH_AutocadDBText : GH_AutocadGeometricGoo<DBText, RhinoGeometryAdapter<TextEntity>>
    {
        public GH_AutocadDBText() { }

        public GH_AutocadDBText(DBText? dbText) : base(dbText) { }

        /// <summary>
        /// Keeps the existing reference id, which lets a cloned copy still point at the same
        /// AutoCAD object.
        /// </summary>
        private GH_AutocadDBText(DBText? dbText, Rhino.Inside.AutoCAD.Core.Interfaces.IAutocadReferenceId? referenceId)
            : base(dbText, referenceId) { }

        // 类型转换分派：
        //  - 目标是 GH_AutocadText → 取 DBText.ConvertToMText() 套壳
        //  - 目标是 MText（裸） → 直接回 ConvertToMText() 的 MText
        protected override bool CastToAdditional<Q>(ref Q target)
        {
            // The type comparison is exact, so only GH_AutocadText itself matches here; any other
            // target falls through and returns false.
            if (typeof(Q) == typeof(GH_AutocadText))
            {
                // A null Value makes the cast fail instead of producing a wrapper around nothing.
                if (Value is null) return false;
                var mtext = Value.ConvertToMText();
                target = (Q)(object)new GH_AutocadText(mtext);
                return true;
            }
            if (typeof(Q) == typeof(MText))
            {
                if (Value is null) return false;
                target = (Q)(object)Value.ConvertToMText();
                return true;
            }
            return false;
        }

        protected override GH_AutocadGeometricGoo<DBText, RhinoGeometryAdapter<TextEntity>> CreateClonedInstance(DBText? entity)
            => new GH_AutocadDBText(entity.Clone() as DBText, Reference);

        protected override GH_AutocadGeometricGoo<DBText, RhinoGeometryAdapter<TextEntity>> CreateInstance(DBText entity)
             => new GH_AutocadDBText(entity);

        protected override DBText? Convert(RhinoGeometryAdapter<TextEntity> rhinoType)
        {
            // Missing Rhino geometry converts to a null DBText rather than being passed to the
            // converter.
            return rhinoType.Geometry is null ? null : GartaNexAnnotationConverters.ToAutocadDBText(rhinoType.Geometry);
        }

        protected override RhinoGeometryAdapter<TextEntity> Convert(DBText wrapperType)
            => new RhinoGeometryAdapter<TextEntity>(GartaNexAnnotationConverters.ToRhinoTextEntity(wrapperType));

        protected override void DrawViewportGeometryWires(GH_PreviewWireArgs args)
        {
            var t = RhinoGeometry?.Geometry;
            // The try blocks cover only the diagnostics, so a failure while reading the dictionary
            // or writing the log never stops the text from being drawn below.
            try
            {
                if (t is not null)
                {
                    double midW = 0.0;
                    try
                    {
                        if (t.UserDictionary is not null)
                        {
                            // If the WbMidW key is absent, midW stays 0.0 and the log line shows
                            // 0.000.
                            t.UserDictionary.TryGetDouble("WbMidW", out midW);
                        }
                    }
                    catch { }
                    Log(string.Format("DrawText诊断: origin=({0:F3},{1:F3},{2:F3}) j={3} fw={4:F3} WbMidW={5:F3}",
                        t.Plane.Origin.X, t.Plane.Origin.Y, t.Plane.Origin.Z, t.Justification, t.FormatWidth, midW));
                }
            }
            catch { }
            // Drawing uses the entity's own DimensionScale, so the preview size follows its
            // annotation scale.
            if (t is not null) args.Pipeline.DrawText(t, args.Color, t.DimensionScale);
        }

        protected override void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args)
        {
            // Text has no mesh
        }

        public override void DrawAutocadPreview(Rhino.Inside.AutoCAD.Core.Interfaces.IGrasshopperPreviewData previewData)
        {
            var t = RhinoGeometry?.Geometry;
            if (t is null) return;
            // The AutoCAD preview receives the Rhino TextEntity, not the DBText itself.
            previewData.Texts.Add(t);
        }

        public override string ToString()
        {
            if (Value is null) return "Null " + TypeName;
            var content = Value.TextString ?? string.Empty;
            // For example, a 60-character string shows its first 50 characters followed by an
            // ellipsis.
            if (content.Length > 50) content = content.Substring(0, 50) + "…";
            return $"单行文字：{content}";
        }

        private static void Log(string message)
        {
            // When logging is off, the method returns before touching the file system.
            if (!Rhino.Inside.AutoCAD.Interop.GartaNexLogGate.Enabled) return;
            try
            {
                var dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Grasshopper\\AlneVia");
                // CreateDirectory does nothing if the folder already exists, so it is safe to run
                // on every call.
                System.IO.Directory.CreateDirectory(dir);
                // Each message becomes one timestamped line appended to pick-debug.log, and any
                // I/O error is swallowed.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "pick-debug.log"),
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] TextPreview: {message}\r\n");
            }
            catch { }
        }
    }
}
