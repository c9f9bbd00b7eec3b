/*
 * Converts AutoCAD text entities into Rhino text objects: a single-line DBText first becomes an
 * MText, and an MText becomes a RhinoCommon TextEntity whose position, plane, height,
 * justification and font are carried over. ConvertToMText places the new MText by working back
 * from the DBText's bounding box, so the visual position does not shift when the anchor meaning
 * changes. ToRhinoTextEntity decodes the MText contents and picks a font, first from an inline
 * font code and then from the text style record read in its own transaction. It stores the raw
 * contents, plain text and font name in the entity's UserDictionary. When the shared log gate is
 * on, conversion steps are appended to a debug log file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using ADoc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Rhino.Inside.AutoCAD.Interop
{
    public static class AutocadTextExtensions
    {
        /// <summary>
        /// 将 DBText（单行文本）转换为 MText（多行文本）
        /// 这样可以统一使用 Rhino.Geometry.TextEntity（其 PlainText 支持反斜杠转义新行）
        /// 转换后的 MText 继承了原 DBText 的位置、高度、旋转等属性。
        /// 使用 GeometricExtents 反算 MText 的 Location（确保渲染位置准确）。
        /// </summary>
        public static MText ConvertToMText(this DBText dbText)
        {
            // The MText starts empty; each property is copied from the DBText below. Location is
            // set before Attachment, and both use the same safeAttachment value.
            var mtext = new MText();

            // 1. 复制基本属性
            mtext.Contents = TextContentCodecs.ConvertDbTextStringToMText(dbText.TextString);

            // 2. Justify → Attachment 需要在计算 Location 之前先确定，
            // 因为 Location 语义依赖 Attachment（左下角起点 vs 中心点）
            AttachmentPoint safeAttachment = AttachmentPoint.BottomLeft;
            // If reading Justify throws, safeAttachment stays BottomLeft and the Location
            // calculation uses the bottom-left offsets.
            try { safeAttachment = dbText.Justify; }
            catch (System.Exception) { /* 恢复安全默认值 */ }

            // ===== 反算 MText 的 Location =====
            // DBText 和 MText 在 AutoCAD 中渲染位置的计算方式不同：
            // DBText.Position 是文本对齐点的参考坐标
            // MText.Location 是多行文本框的插入参考：Left top 起于 Location，其他 attachment 围绕该点居中或定位
            // 如果直接复制 DBText.Position 作为 MText.Location,
            // 文本位置会偏离原始位置。
            //
            // 解决方法：使用 DBText 的 GeometricExtents（包围盒）来反算出正确的 MText Location。
            mtext.Location = ComputeMTextLocationFromExtents(dbText, safeAttachment);

            // Height, rotation, style, layer and colour are copied unchanged, because both objects
            // live in the same AutoCAD drawing units.
            mtext.TextHeight = dbText.Height;
            mtext.Rotation = dbText.Rotation;
            mtext.TextStyleId = dbText.TextStyleId;
            mtext.Layer = dbText.Layer;
            mtext.Color = dbText.Color;

            // 设置 Attachment
            try { mtext.Attachment = safeAttachment; }
            catch (System.Exception) { mtext.Attachment = AttachmentPoint.BottomLeft; }

            // A width of zero leaves the MText without a column width, so ToRhinoTextEntity skips
            // FormatWidth for any text converted here.
            mtext.Width = 0;

            return mtext;
        }

        /// <summary>
        /// 根据 DBText 的包围盒反算 MText 的 Location。
        /// 
        /// DBText 的 bounding box center 就是文本的视觉中心。
        /// 但 MText.Location 的语义取决于 Attachment：
        ///   左 (TopLeft/MiddleLeft/BottomLeft) → Location 在文本框的左边
        ///   中心 (TopCenter/MiddleCenter/BottomCenter) → Location 在文本框的水平中线
        ///   右 (TopRight/MiddleRight/BottomRight) → Location 在文本框的右边
        /// 
        /// 计算方法：
        ///   1. 从包围盒中心得到文本框中心在世界坐标中的位置
        ///   2. 根据旋转角从包围盒宽高反算文本框宽高
        ///   3. 根据 Attachment 从中心偏移得到 Location
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d ComputeMTextLocationFromExtents(DBText dbText, AttachmentPoint attach)
        {
            // Any exception in this block, for example while reading GeometricExtents, makes the
            // method return the DBText's own Position instead.
            try
            {
                var extents = dbText.GeometricExtents;
                var rotation = dbText.Rotation; // 弧度，0=水平，PI/2=垂直

                // 包围盒中心 → 文本视觉中心
                var bboxCenter = new Autodesk.AutoCAD.Geometry.Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) * 0.5,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5,
                    dbText.Position.Z);

                // 包围盒宽高（文本旋转后的外接矩形）
                var boxW = extents.MaxPoint.X - extents.MinPoint.X;
                // The extents are axis-aligned in world space, so for rotated text boxW and boxH
                // describe the rotated rectangle's envelope, not the text box itself.
                var boxH = extents.MaxPoint.Y - extents.MinPoint.Y;

                // 反算文本框宽高
                var cosT = System.Math.Abs(System.Math.Cos(rotation));
                // For a box of width w and height h rotated by t, the envelope is boxW = w·|cos t|
                // + h·|sin t| and boxH = w·|sin t| + h·|cos t|. The two lines below solve that
                // pair for w and h.
                var sinT = System.Math.Abs(System.Math.Sin(rotation));

                double textW, textH;
                // det is the determinant of that 2×2 system. It is 1 at 0° or 90° and falls to 0
                // at 45° and 135°, where the two equations become the same and cannot be solved.
                var det = cosT * cosT - sinT * sinT;
                if (System.Math.Abs(det) > 1e-6)
                {
                    // Example at 30°, with cos 0.866 and sin 0.5, so det = 0.5. A 10×2 box gives
                    // boxW 9.66 and boxH 6.732. Then textW = (9.66·0.866 − 6.732·0.5)/0.5 = 10 and
                    // textH = (6.732·0.866 − 9.66·0.5)/0.5 = 2. At 0° the result is simply boxW
                    // and boxH.
                    textW = (boxW * cosT - boxH * sinT) / det;
                    textH = (boxH * cosT - boxW * sinT) / det;
                }
                else
                {
                    // 旋转角度接近 45°/135°: 用近似估算
                    textH = dbText.Height * 1.3; // 估算文本框高度
                    // Near 45° the height is assumed to be 1.3 × Height, and the width comes from
                    // one envelope equation. boxW is used unless cos is under 0.01, in which case
                    // boxH is used.
                    textW = System.Math.Abs(cosT) > 0.01
                        ? (boxW - textH * sinT) / cosT
                        : (boxH - textH * cosT) / sinT;
                }

                // 安全值
                textW = System.Math.Max(textW, dbText.Height);
                // The floors keep small or negative results from the solve, which can come from
                // rounding or tight extents, from collapsing the offsets. The width is held to at
                // least one text height and the height to at least half of one.
                textH = System.Math.Max(textH, dbText.Height * 0.5);

                // 单位向量
                var rightDir = new Autodesk.AutoCAD.Geometry.Vector3d(System.Math.Cos(rotation), System.Math.Sin(rotation), 0);
                // rightDir and upDir are the text box's local X and Y axes in world XY, built from
                // the signed rotation. The absolute values used above serve only for sizes.
                var upDir = new Autodesk.AutoCAD.Geometry.Vector3d(-System.Math.Sin(rotation), System.Math.Cos(rotation), 0);

                // 按 Attachment 计算 Location 相对文本框中心的偏移
                double dw = attach switch
                {
                    AttachmentPoint.TopLeft or AttachmentPoint.MiddleLeft or AttachmentPoint.BottomLeft
                        => -textW * 0.5,
                    AttachmentPoint.TopCenter or AttachmentPoint.MiddleCenter or AttachmentPoint.BottomCenter
                        => 0,
                    AttachmentPoint.TopRight or AttachmentPoint.MiddleRight or AttachmentPoint.BottomRight
                        => textW * 0.5,
                    _ => -textW * 0.5
                };
                // dw and dh move from the box centre to the anchor named by the attachment. Left
                // and bottom use negative half sizes, and any value not listed falls back to
                // bottom-left.
                double dh = attach switch
                {
                    AttachmentPoint.BottomLeft or AttachmentPoint.BottomCenter or AttachmentPoint.BottomRight
                        => -textH * 0.5,
                    AttachmentPoint.MiddleLeft or AttachmentPoint.MiddleCenter or AttachmentPoint.MiddleRight
                        => 0,
                    AttachmentPoint.TopLeft or AttachmentPoint.TopCenter or AttachmentPoint.TopRight
                        => textH * 0.5,
                    _ => -textH * 0.5
                };

                // Example: with rotation 0, a 10×2 box centred at (5,1) and BottomLeft attachment,
                // dw = −5 and dh = −1, giving Location (0,0). Z is kept from the DBText's
                // Position.
                return new Autodesk.AutoCAD.Geometry.Point3d(
                    bboxCenter.X + dw * rightDir.X + dh * upDir.X,
                    bboxCenter.Y + dw * rightDir.Y + dh * upDir.Y,
                    bboxCenter.Z);
            }
            catch
            {
                // The fallback uses the DBText anchor as it stands, which matches MText only when
                // both anchors coincide.
                return dbText.Position;
            }
        }

        /// <summary>
        /// 将 MText 转换为 Rhino TextEntity
        /// </summary>
        public static TextEntity ToRhinoTextEntity(this MText cadText)
        {
            // The entity is built step by step. Contents come first so the stored plain text
            // exists before the UserDictionary writes that copy it.
            var rhinoTextEntity = new TextEntity();

            // 1. 转换文本内容
            // AutoCAD 的 MText.Contents 使用格式转义序列产出真实换行。
            // 这里不能把已经解码出的换行再塞进 Rhino PlainText，否则后续 TextContentCodecs
            // 会把换行当成原始字符而再次编码，污染容差面板显示的真实内容。
            var (plainText, _) = TextContentCodecs.ConvertMTextContent(cadText.Contents);
            // The tuple's second value from ConvertMTextContent is discarded, so only the decoded
            // text is carried into PlainText.
            rhinoTextEntity.PlainText = TextContentCodecs.EscapeBackslashes(plainText);

            // 1.5. 捕获原字体：AutoCAD 的 \f 优先，其次 TextStyle 名称。
            string sourceFont = TextContentCodecs.TryExtractInlineFont(cadText.Contents)
                                ?? TryCaptureSourceFont(cadText);
            // 诊断：记录字体捕获路径
            if (GartaNexLogGate.Enabled)
            {
                try
                {
                    // This reads the font key before anything is written, so the "before" and
                    // "after" log lines can be compared for the same text.
                    bool tryOk = rhinoTextEntity.UserDictionary.TryGetString("GartaNexSourceFont", out string preFont);
                    TextConvertLog(
                        "FontCapture(写入前): inline='" + (TextContentCodecs.TryExtractInlineFont(cadText.Contents) ?? "<null>") + "' " +
                        $"sourceFont='{sourceFont ?? "<null>"}' dictOk={tryOk} dictFont='{preFont ?? "<null>"}' " +
                        $"styleIdNull={cadText.TextStyleId.IsNull} contentsHead='{EscapeForLog(cadText.Contents ?? "")}'");
                }
                catch { }
            }
            // 同时存储原始 MText 内容和渲染后的纯文本，不依赖 sourceFont 是否捕获成功。
            try
            {
                // These two entries are written for every text, even when no font is found. Null
                // contents are stored as an empty string.
                rhinoTextEntity.UserDictionary.Set("GartaNexSourceContents", cadText.Contents ?? string.Empty);
                rhinoTextEntity.UserDictionary.Set("GartaNexSourcePlain", rhinoTextEntity.PlainText ?? string.Empty);
            }
            catch { }
            // With no inline font and no style font name, both the dictionary font entry and the
            // DimensionStyle font are left untouched.
            if (!string.IsNullOrEmpty(sourceFont))
            {
                // 存入 UserDictionary，保留原始字体名。
                try
                {
                    rhinoTextEntity.UserDictionary.Set("GartaNexSourceFont", sourceFont);
                }
                catch { }
                // 将原字体应用到文本的 DimensionStyle
                try
                {
                    // The font always gets normal weight and upright style with the underline and
                    // strikeout flags off, so bold or italic from the source style is not carried
                    // here. A failure in this step is ignored.
                    rhinoTextEntity.DimensionStyle.Font = new Font(sourceFont,
                        Font.FontWeight.Normal,
                        Font.FontStyle.Upright,
                        false, false);
                }
                catch { }
            }
            // 记录诊断日志：写入是否成功
            if (GartaNexLogGate.Enabled)
            {
                try
                {
                    var post = rhinoTextEntity.UserDictionary.TryGetString("GartaNexSourceFont", out string storedFont);
                    var dsFont = rhinoTextEntity.DimensionStyle?.Font?.FamilyName ?? "<null>";
                    TextConvertLog(
                        "FontCapture: inline='" + (TextContentCodecs.TryExtractInlineFont(cadText.Contents) ?? "<null>") + "' " +
                        $"sourceFont='{sourceFont ?? "<null>"}' dictOk={post} dictFont='{storedFont ?? "<null>"}' " +
                        $"dsFont='{dsFont}' styleIdNull={cadText.TextStyleId.IsNull} " +
                        "contentsHead='" + EscapeForLog(cadText.Contents ?? "") + "'");
                }
                catch { }
            }

            // 2. 设置文本高度和缩放
            rhinoTextEntity.TextHeight = UnitConverter.ToRhinoLength(cadText.TextHeight);
            // The scale is fixed at 1 so the displayed size is exactly the converted TextHeight.
            rhinoTextEntity.DimensionScale = 1.0;

            // 3. 设置文本样式（宽度约束 → FormatWidth）
            if (cadText.Width > 0)
            {
                // Only a positive AutoCAD width becomes a Rhino wrapping width. Zero, as set by
                // ConvertToMText, means no FormatWidth is set.
                rhinoTextEntity.FormatWidth = UnitConverter.ToRhinoLength(cadText.Width);
            }

            // 4. 设置位置和朝向
            var wcsPosition = cadText.Location.ToRhinoPoint3d();
            // The plane's origin is the MText Location and its normal is the MText normal, both in
            // world coordinates.
            var wcsNormal = cadText.Normal.ToRhinoVector3d();
            var rotation = cadText.Rotation;
            var wcsPlane = new Rhino.Geometry.Plane(wcsPosition, wcsNormal);
            // Rotation is in radians and turns the plane's X axis about its own normal, which
            // gives the text's reading direction.
            wcsPlane.Rotate(rotation, wcsPlane.ZAxis);
            rhinoTextEntity.Plane = wcsPlane;

            // 5. 设置对齐方式 (Justify)
            rhinoTextEntity.Justification = ConvertAttachmentPoint(cadText.Attachment);

            return rhinoTextEntity;
        }

        /// <summary>
        /// 将 AutoCAD TextStyle 转换为 Rhino DimensionStyle
        /// </summary>
        public static DimensionStyle? ToRhinoDimensionStyle(this ObjectId textStyleId, IAutocadTransactionManager autocadTransactionManager)
        {
            // A null style id gives null instead of a style, so callers must be ready to keep
            // their current style.
            if (textStyleId.IsNull)
            {
                return null;
            }

            // The record is opened read-only through the caller's transaction manager, so that
            // transaction must be active for this call.
            TextStyleTableRecord? textStyle = (TextStyleTableRecord)InteropConverter
                .Unwrap(autocadTransactionManager)
                .GetObject(textStyleId, OpenMode.ForRead);

            if (textStyle == null)
            {
                return null;
            }

            //使用字体家族+粗细+斜体，避免 GetFont() 返回假字体
            DimensionStyle dimensionStyle = new();
            // Family, weight and slant are taken from the style record's font descriptor.
            string fontName = textStyle.Font.TypeFace;
            // An SHX style gives its file; the family is the file name without folder or extension,
            // as TryCaptureSourceFont takes it.
            if (string.IsNullOrEmpty(fontName))
                fontName = System.IO.Path.GetFileNameWithoutExtension(textStyle.FileName);
            // A bold or italic style gives a bold or italic Rhino font here, unlike the per-text
            // font set in ToRhinoTextEntity.
            var newFont = new Font(fontName,
                textStyle.Font.Bold ? Font.FontWeight.Bold : Font.FontWeight.Normal,
                textStyle.Font.Italic ? Font.FontStyle.Italic : Font.FontStyle.Upright,
                false, false);
            // The text height is set only when the style defines a positive fixed size; otherwise
            // the new DimensionStyle's own default is kept.
            dimensionStyle.Font = newFont;

            // 设置文本大小（如果CAD文本样式有指定大小）
            if (textStyle.TextSize > 0)
                dimensionStyle.TextHeight = UnitConverter.ToRhinoLength(textStyle.TextSize);
            // When bit value 4 of FlagBits is set, the vertical alignment becomes Top; otherwise
            // it keeps the default.
            if ((textStyle.FlagBits & 4) != 0)
                dimensionStyle.TextVerticalAlignment = TextVerticalAlignment.Top;

            return dimensionStyle;
        }

        /// <summary>
        /// Returns the style's font family name, or null if the style id is null, there is no
        /// active document, the record is not a text style, or any exception occurs.
        /// </summary>
        private static string TryCaptureSourceFont(MText cadText)
        {
            try
            {
                var styleId = cadText.TextStyleId;
                if (styleId.IsNull)
                    return null;

                var dwgDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (dwgDoc == null)
                    return null;

                // The transaction is started on the active document, not on the database that owns
                // the MText, and it is committed on both return paths inside it.
                using (var tr = dwgDoc.TransactionManager.StartTransaction())
                {
                    var styleRec = tr.GetObject(cadText.TextStyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    if (styleRec == null)
                    {
                        tr.Commit();
                        return null;
                    }

                    // A TrueType typeface name is preferred; an SHX-based style has none, so its
                    // file name is used instead.
                    string name = styleRec.Font.TypeFace;
                    if (string.IsNullOrEmpty(name))
                        name = styleRec.FileName;
                    // FileName may be an absolute path (e.g. "E:\Program Files\Autodesk\...\shx\high\unicode.shx")
                    if (!string.IsNullOrEmpty(name))
                        name = System.IO.Path.GetFileNameWithoutExtension(name);

                    tr.Commit();
                    // A file path such as a folder plus "abc.shx" becomes "abc"; an empty result
                    // is returned as null.
                    return string.IsNullOrEmpty(name) ? null : name;
                }
            }
            catch { }
            return null;
        }



        /// <summary>
        /// Appends to the same log file as TextConvertLog, but with a different message prefix.
        /// </summary>
        private static void Log(string message)
        {
            // 性能：gate 关闭时跳过，省下 Environment 查询与字符串拼接的开销
            if (!GartaNexLogGate.Enabled) return;

            try
            {
                // The log lives in a fixed subfolder of the roaming application-data folder,
                // created if it is missing. Write errors are ignored so that logging never
                // interrupts a conversion.
                var dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                System.IO.Directory.CreateDirectory(dir);
                var logFile = System.IO.Path.Combine(dir, "pick-debug.log");
                System.IO.File.AppendAllText(logFile, $"[{System.DateTime.Now:HH:mm:ss.fff}] TextConv: {message}\r\n");
            }
            catch { }
        }

        private static string EscapeForLog(string content)
        {
            // Keeps log lines single-line and bounded in size.
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            // At most 800 characters are kept.
            var preview = content.Length > 800 ? content.Substring(0, 800) : content;
            // Backslashes are doubled first so that the "\r" and "\n" escapes added afterwards
            // cannot be confused with text already in the contents.
            return preview
                .Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        /// <summary>
        /// 将 AttachmentPoint 转换为 Rhino TextJustification。
        /// Rhino TextJustification 用 32 位整数编码：低 16 位是水平对齐，高 16 位是垂直对齐。
        /// </summary>
        private static Rhino.Geometry.TextJustification ConvertAttachmentPoint(AttachmentPoint attachment)
        {
            // Each attachment maps to one vertical flag and one horizontal flag combined with OR.
            // Any unlisted attachment becomes Bottom | Left, matching the fallback used for
            // Location.
            return attachment switch
            {
                AttachmentPoint.TopLeft => (Rhino.Geometry.TextJustification.Top | Rhino.Geometry.TextJustification.Left),
                AttachmentPoint.TopCenter => (Rhino.Geometry.TextJustification.Top | Rhino.Geometry.TextJustification.Center),
                AttachmentPoint.TopRight => (Rhino.Geometry.TextJustification.Top | Rhino.Geometry.TextJustification.Right),
                AttachmentPoint.MiddleLeft => (Rhino.Geometry.TextJustification.Middle | Rhino.Geometry.TextJustification.Left),
                AttachmentPoint.MiddleCenter => (Rhino.Geometry.TextJustification.Middle | Rhino.Geometry.TextJustification.Center),
                AttachmentPoint.MiddleRight => (Rhino.Geometry.TextJustification.Middle | Rhino.Geometry.TextJustification.Right),
                AttachmentPoint.BottomLeft => (Rhino.Geometry.TextJustification.Bottom | Rhino.Geometry.TextJustification.Left),
                AttachmentPoint.BottomCenter => (Rhino.Geometry.TextJustification.Bottom | Rhino.Geometry.TextJustification.Center),
                AttachmentPoint.BottomRight => (Rhino.Geometry.TextJustification.Bottom | Rhino.Geometry.TextJustification.Right),
                _ => (Rhino.Geometry.TextJustification.Bottom | Rhino.Geometry.TextJustification.Left),
            };
        }

        /// <summary>
        /// 根据方向轴测量几何体沿该方向的极大偏移（可靠的宽度近似）
        /// 通过投影 8 个 AABB 角点到目标方向后取 min/max
        /// </summary>
        private static double MeasureTextWidth(Autodesk.AutoCAD.DatabaseServices.Entity cadEntity, Rhino.Geometry.Vector3d dir)
        {
            try
            {
                var extents = cadEntity.GeometricExtents;
                // The limits start at the extreme doubles so that the first corner sets both of
                // them.
                double minProj = double.MaxValue;
                double maxProj = double.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the min or max X, Y and Z, so i from 0 to 7
                    // visits each of the 8 box corners once.
                    double cx = (i & 1) == 0 ? extents.MinPoint.X : extents.MaxPoint.X;
                    double cy = (i & 2) == 0 ? extents.MinPoint.Y : extents.MaxPoint.Y;
                    double cz = (i & 4) == 0 ? extents.MinPoint.Z : extents.MaxPoint.Z;
                    var acCorner = new Autodesk.AutoCAD.Geometry.Point3d(cx, cy, cz);
                    // Projections are taken relative to MinPoint. The offset cancels in max − min,
                    // so only the spread along dir matters.
                    var vec = acCorner - extents.MinPoint;
                    double proj = vec.X * dir.X + vec.Y * dir.Y + vec.Z * dir.Z;
                    if (proj < minProj) minProj = proj;
                    if (proj > maxProj) maxProj = proj;
                }
                // dir is not normalised, so the result scales with its length. With dir (1,0,0)
                // the result is just the X extent; if reading the extents fails, the result is 0.
                return maxProj - minProj;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same gated append as Log, but with the "TextConvert" prefix. Both ToRhinoTextEntity
        /// diagnostics write through this method.
        /// </summary>
        private static void TextConvertLog(string message)
        {
            if (!GartaNexLogGate.Enabled) return;

            try
            {
                var dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    @"Grasshopper\AlneVia");
                System.IO.Directory.CreateDirectory(dir);
                var logFile = System.IO.Path.Combine(dir, "pick-debug.log");
                System.IO.File.AppendAllText(logFile, $"[{System.DateTime.Now:HH:mm:ss.fff}] TextConvert: {message}\r\n");
            }
            catch { }
        }
    }
}
