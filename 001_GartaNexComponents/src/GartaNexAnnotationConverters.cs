/*
 * Converts annotation objects between AutoCAD and Rhino: legacy leaders to Rhino leaders and back,
 * legacy leaders to multileaders, and single-line text to Rhino text entities and back. Text
 * coming from AutoCAD is written as RTF whose font table names the font of the source text style,
 * read in a transaction and cached per style id behind a lock. Its placement is rebuilt from
 * geometric extents: the unrotated box size is solved from the axis-aligned extents and the
 * rotation, and the origin is offset from the box center by the justification. Objects built for
 * AutoCAD are returned new and are not added to any database here. Failed extents or transaction
 * reads fall back to an anchor point or a null font instead of throwing, with optional file
 * logging.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    public static class GartaNexAnnotationConverters
    {
        #region AutoCAD Leader/MultiLeader 转换

        /// <summary>
        /// Rhino Leader → AutoCAD Leader (带箭头)
        /// 逐点追加 Rhino 引线的三维顶点
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.Leader ToAutocadLeader(this Rhino.Geometry.Leader rhinoLeader)
        {
            // Vertices are appended in the order of Points3D; a null point list yields a leader
            // with no vertices.
            var cadLeader = new Autodesk.AutoCAD.DatabaseServices.Leader { HasArrowHead = true };

            var points = rhinoLeader.Points3D;
            if (points != null)
            {
                foreach (var point in points)
                {
                    cadLeader.AppendVertex(point.ToAutocadPoint3d());
                }
            }

            return cadLeader;
        }

        /// <summary>
        /// AutoCAD Leader (2D 引线) → Rhino Leader
        /// 几何转换由 AutocadDimensionExtensions.ToRhinoLeader 完成
        /// 此处仅补充 Annotation 中的文本
        /// </summary>
        public static Rhino.Geometry.Leader ToRhinoLeaderWithAnnotation(this Autodesk.AutoCAD.DatabaseServices.Leader cadLeader)
        {
            // The geometry comes entirely from ToRhinoLeader; a null result is passed straight
            // back without looking at the annotation.
            var rhinoLeader = cadLeader.ToRhinoLeader();
            if (rhinoLeader == null) return null;

            // Any exception while opening or reading the annotation is swallowed, so the
            // geometry-only leader is still returned.
            try
            {
                // 尝试提取 Leader 关联的文本注释
                var annId = cadLeader.Annotation;
                // Both checks are needed because a null id and an invalid id are separate states,
                // and neither can be opened.
                if (annId.IsValid && !annId.IsNull)
                {
                    // The annotation id is opened through the active document's database; with no
                    // active document the text step is skipped.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            var obj = tr.GetObject(annId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            // 仅在 Rhino Leader 尚无文本时写入注释文本
                            var text = (obj as DBText)?.TextString ?? (obj as MText)?.Text;
                            if (!string.IsNullOrEmpty(text) && string.IsNullOrEmpty(rhinoLeader.PlainText))
                            {
                                rhinoLeader.PlainText = text;
                            }
                            // The transaction only reads, so committing just ends it cleanly.
                            tr.Commit();
                        }
                    }
                }
            }
            catch
            {
            }

            return rhinoLeader;
        }

        /// <summary>
        /// AutoCAD Leader → AutoCAD MLeader
        /// 基础转换：复制顶点、颜色和图层
        /// </summary>
        public static MLeader ToAutocadMLeader(this Autodesk.AutoCAD.DatabaseServices.Leader legacyLeader)
        {
            // The multileader gets one leader cluster holding one leader line, and every legacy
            // vertex goes onto that line.
            MLeader mleader = new MLeader();

            // AddLeader returns the cluster index that AddLeaderLine needs, and AddLeaderLine
            // returns the line index that the vertex loop uses.
            int leaderIdx = mleader.AddLeader();
            int lineIdx = mleader.AddLeaderLine(leaderIdx);

            // 复制点
            for (int i = 0; i < legacyLeader.NumVertices; i++)
            {
                // AddLastVertex appends, so legacy vertex order is kept; a leader with zero
                // vertices leaves the line empty.
                mleader.AddLastVertex(lineIdx, legacyLeader.VertexAt(i));
            }

            // 复制样式（颜色/层）
            mleader.Color = legacyLeader.Color;
            // Color and layer are copied as they stand, so the multileader lands on the same layer
            // as its source.
            mleader.Layer = legacyLeader.Layer;
            return mleader;
        }

        #endregion

        #region DBText 转换（字体回退）

        /// <summary>
        /// DBText → TextEntity, 捕获源字体名写入 RTF, 避免 Rhino 回退到默认渲染字体.
        /// 优先级: TextStyle.Font.TypeFace > TextStyleTableRecord.FileName (去扩展名) > SimSun
        /// </summary>
        public static TextEntity ToRhinoTextEntity(this DBText dbText)
        {
            var rhinoText = new TextEntity();
            // DimensionScale is fixed at 1 so the converted height is the displayed height;
            // ToAutocadDBText multiplies by DimensionScale, so a round trip keeps the height.
            rhinoText.TextHeight = Rhino.Inside.AutoCAD.Interop.UnitConverter.ToRhinoLength(dbText.Height);
            rhinoText.DimensionScale = 1.0;

            // 捕获并编码 DBText 实际字体
            var fontName = CaptureDbTextSourceFont(dbText);
            // SimSun is used when the style yields no font or capture fails.
            if (string.IsNullOrEmpty(fontName))
                fontName = "SimSun";
            // The RTF holds a single font entry f0 and the escaped text, e.g. font Arial and text
            // A{B give {\rtf1\ansi{\fonttbl{\f0 Arial;}}{\f0 A\{B}}; the font name itself is not
            // escaped.
            rhinoText.RichText = "{\\rtf1\\ansi{\\fonttbl{\\f0 " + fontName + ";}}{\\f0 " + EncodeRtfText(dbText.TextString ?? string.Empty) + "}}";

            // 定位
            var normal = Rhino.Inside.AutoCAD.Interop.AutocadGeometryExtensions.ToRhinoVector3d(dbText.Normal);
            // Rotation is in radians and is applied about the plane's Z axis after the plane is
            // built from origin and normal.
            var rotation = dbText.Rotation;

            // Justification is computed first because the origin offset depends on which row and
            // column it names.
            var justification = ConvertDbTextJustification(dbText);
            var position = ComputeRhinoOriginFromDbTextExtents(dbText, justification);

            var plane = new Rhino.Geometry.Plane(position, normal);
            plane.Rotate(rotation, plane.ZAxis);
            rhinoText.Plane = plane;
            rhinoText.Justification = justification;

            return rhinoText;
        }

        /// <summary>
        /// 根据 DBText 的 GeometricExtents 反推未旋转文字框的宽高, 以包围盒中心为基准按对齐方式求 Rhino TextEntity 的 Plane.Origin.
        /// 取不到包围盒时回退到 Position (左/基线对齐) 或 AlignmentPoint.
        /// </summary>
        private static Point3d ComputeRhinoOriginFromDbTextExtents(DBText dbText, TextJustification justification)
        {
            try
            {
                // GeometricExtents can throw, which sends control to the anchor-point fallback in
                // the catch block.
                Autodesk.AutoCAD.DatabaseServices.Extents3d ext = dbText.GeometricExtents;
                double rotation = dbText.Rotation;

                // These are world-axis spans of the rotated text box, not its own width and
                // height.
                double ewidth = ext.MaxPoint.X - ext.MinPoint.X;
                double eheight = ext.MaxPoint.Y - ext.MinPoint.Y;

                // 旋转矩形的轴对齐包围盒: ewidth = w|cos| + h|sin|, eheight = w|sin| + h|cos|
                double absCos = System.Math.Abs(System.Math.Cos(rotation));
                // With c = |cos| and s = |sin|, the two equations are solved by Cramer's rule with
                // det = c² − s².
                double absSin = System.Math.Abs(System.Math.Sin(rotation));
                double det = absCos * absCos - absSin * absSin;

                double width, height;
                if (System.Math.Abs(det) > 1e-6)
                {
                    // Example at 30°, with a 10 × 2 box: ewidth ≈ 9.66 and eheight ≈ 6.73, det =
                    // 0.5, so width ≈ (9.66·0.866 − 6.73·0.5)/0.5 ≈ 10 and height ≈ 2. At 0° this
                    // reduces to width = ewidth and height = eheight.
                    width = (ewidth * absCos - eheight * absSin) / det;
                    height = (eheight * absCos - ewidth * absSin) / det;
                }
                else
                {
                    // 接近 45° 时方程组退化, 用字高估计文字框高度
                    height = dbText.Height * 1.3;
                    if (absCos > 0.01)
                        width = (ewidth - height * absSin) / absCos;
                    else
                        width = (eheight - height * absCos) / absSin;
                }
                // Lower bounds keep noisy or negative solutions from collapsing the box: width is
                // at least one text height and height at least half of one.
                width = System.Math.Max(width, dbText.Height);
                height = System.Math.Max(height, dbText.Height * 0.5);

                // The center comes from the XY extents, while Z is taken from Position rather than
                // from the extents.
                Point3d center = new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    dbText.Position.Z);

                // 沿旋转基向量方向偏移
                Vector3d xAxis = new Vector3d(System.Math.Cos(rotation), System.Math.Sin(rotation), 0);
                // The local text axes are built in world XY from Rotation alone; the DBText normal
                // is not used in this offset.
                Vector3d yAxis = new Vector3d(-System.Math.Sin(rotation), System.Math.Cos(rotation), 0);

                // Center columns sit on the box center, right columns half a width along +X, and
                // every other case (left) half a width along −X. For example, width 10 and height
                // 2 at 0° with TopRight give origin = center + (5, 1).
                double localX;
                switch (justification)
                {
                    case TextJustification.TopCenter:
                    case TextJustification.MiddleCenter:
                    case TextJustification.BottomCenter:
                        localX = 0.0;
                        break;
                    case TextJustification.TopRight:
                    case TextJustification.MiddleRight:
                    case TextJustification.BottomRight:
                        localX = width * 0.5;
                        break;
                    default:
                        localX = -width * 0.5;
                        break;
                }

                // Top rows move half a height along +Y, middle rows stay on the center, and bottom
                // rows or any other value move half a height along −Y.
                double localY;
                switch (justification)
                {
                    case TextJustification.TopLeft:
                    case TextJustification.TopCenter:
                    case TextJustification.TopRight:
                        localY = height * 0.5;
                        break;
                    case TextJustification.MiddleLeft:
                    case TextJustification.MiddleCenter:
                    case TextJustification.MiddleRight:
                        localY = 0.0;
                        break;
                    default:
                        localY = -height * 0.5;
                        break;
                }

                // The extents are in AutoCAD units; the origin is converted like the height and
                // the fallback anchor.
                var origin = center + xAxis * localX + yAxis * localY;
                // Each coordinate goes through ToRhinoLength, the same conversion used for the
                // text height.
                return new Point3d(UnitConverter.ToRhinoLength(origin.X), UnitConverter.ToRhinoLength(origin.Y), UnitConverter.ToRhinoLength(origin.Z));
            }
            catch
            {
                // Left-aligned baseline text is anchored at Position and every other mode at
                // AlignmentPoint. This point carries no justification offset.
                var anchor = dbText.HorizontalMode == Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft
                    && dbText.VerticalMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBase
                    ? dbText.Position
                    : dbText.AlignmentPoint;
                return Rhino.Inside.AutoCAD.Interop.AutocadGeometryExtensions.ToRhinoPoint3d(anchor);
            }
        }

        /// <summary>
        /// 沿字符串文本方向 dir (单位向量, 竖直分量为 0) 测量 bbox 跨度: (max·dir) − (min·dir).
        /// 8 角点枚举, 同时容纳 Z 旋转的非轴对齐包围盒.
        /// 失败时返回 0.0.
        /// </summary>
        private static double MeasureTextWidth(Autodesk.AutoCAD.DatabaseServices.Entity cadEntity, Rhino.Geometry.Vector3d dir)
        {
            // If GeometricExtents throws, the span is reported as 0.0.
            Autodesk.AutoCAD.DatabaseServices.Extents3d ext;
            try { ext = cadEntity.GeometricExtents; }
            catch { return 0.0; }

            // Starting at the extreme values makes the first corner set both bounds.
            double minS = double.MaxValue;
            double maxS = double.MinValue;
            // Each of the eight bit patterns picks the min or max coordinate per axis, so all box
            // corners are projected onto dir relative to MinPoint. For extents (0,0,0)–(4,3,0),
            // dir (1,0,0) gives 4 and dir (0.6,0.8,0) gives 4.8.
            for (int bits = 0; bits < 8; bits++)
            {
                double x = (bits & 1) != 0 ? ext.MaxPoint.X : ext.MinPoint.X;
                double y = (bits & 2) != 0 ? ext.MaxPoint.Y : ext.MinPoint.Y;
                double z = (bits & 4) != 0 ? ext.MaxPoint.Z : ext.MinPoint.Z;
                Autodesk.AutoCAD.Geometry.Vector3d v = new Autodesk.AutoCAD.Geometry.Point3d(x, y, z) - ext.MinPoint;
                double s = v.X * dir.X + v.Y * dir.Y + v.Z * dir.Z;
                if (s < minS) minS = s;
                if (s > maxS) maxS = s;
            }
            return maxS - minS;
        }

        #region DBText → Rhino: capture source TextStyle font name
        //
        // DBText 通过 TextStyleId 指向一个文字样式 (可能使用 .shx 字体).
        // Rhino TextEntity.RichText 编码时若没选字体, Rhino 会用默认字体渲染, 导致字体替换.
        //
        // 解决: 通过 dbText.TextStyleId 在事务中读取 TextStyleTableRecord, 优先用 Font.TypeFace,
        // 回退 FileName (去扩展名), 写入 RTF 的 \fonttbl + \f0.
        //
        // 同时缓存 textStyleId → 字体名 避免重复事务开销.

        private static readonly System.Collections.Generic.Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, string> _fontCache
            = new System.Collections.Generic.Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, string>();
        /// <summary>
        /// The static cache is shared by every call. Each read or write of the dictionary takes
        /// this lock, but the transaction between a cache miss and the store runs outside it.
        /// </summary>
        private static readonly object _fontCacheLock = new object();

        /// <summary>
        /// Nothing is written unless GartaNexLogGate.Enabled is set. Lines are timestamped and
        /// appended to a log file under the user's application data folder, and any IO failure is
        /// swallowed.
        /// </summary>
        private static void Log(string message)
        {
            if (!Rhino.Inside.AutoCAD.Interop.GartaNexLogGate.Enabled) return;
            try
            {
                string dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "pick-debug.log"),
                    string.Format("[{0:HH:mm:ss.fff}] TextConv: {1}\r\n", System.DateTime.Now, message));
            }
            catch { }
        }

        /// <summary>
        /// Null becomes the text null, and longer strings are cut to max characters plus an
        /// ellipsis, e.g. ("abcdef", 3) gives abc....
        /// </summary>
        private static string Truncate(string s, int max) { if (s == null) return "null"; return s.Length > max ? s.Substring(0, max) + "..." : s; }

        /// <summary>
        /// Backslash and braces are escaped and \n becomes \line. \r is dropped, so a CRLF pair
        /// gives a single break.
        /// </summary>
        private static string EncodeRtfText(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '{': sb.Append("\\{"); break;
                    case '}': sb.Append("\\}"); break;
                    case '\n': sb.Append("\\line "); break;
                    case '\r': break;
                    default:
                        if (ch > 127)
                        {
                            sb.Append("\\u").Append((short)ch).Append('?');
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        private static string CaptureDbTextSourceFont(Autodesk.AutoCAD.DatabaseServices.DBText dbText)
        {
            try
            {
                var styleId = dbText.TextStyleId;
                // A null style id returns null and is not cached.
                if (styleId.IsNull) { Log("CaptureFont: styleId IsNull → null"); return null; };

                // A cached empty string marks a style already found to have no usable font, so it
                // returns null without a new transaction.
                lock (_fontCacheLock) { string cached; if (_fontCache.TryGetValue(dbText.TextStyleId, out cached)) return string.IsNullOrEmpty(cached) ? null : cached; }
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { Log("CaptureFont: 无活动文档 → null"); return null; };

                // An id that does not open as a TextStyleTableRecord is cached as empty, so later
                // calls skip the transaction.
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var textStyle = tr.GetObject(dbText.TextStyleId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord;
                    if (textStyle == null)
                    {
                        Log("CaptureFont: GetObject 失败或 Font=null → null");
                        lock (_fontCacheLock) { _fontCache[dbText.TextStyleId] = string.Empty; }
                        return null;
                    };

                    // TextStyleTableRecord.Font 是 GraphicsInterface.FontDescriptor (struct) — 属性是 TypeFace/Bold/Italic/CharacterSet
                    var styleTypeFace = textStyle.Font.TypeFace;
                    // TypeFace is preferred; when it is empty, FileName without its extension is
                    // used, e.g. simplex.shx gives simplex.
                    var fileName = textStyle.FileName;

                    var fontName = styleTypeFace;
                    if (string.IsNullOrEmpty(fontName))
                    {
                        fontName = fileName;
                        if (!string.IsNullOrEmpty(fontName))
                            fontName = System.IO.Path.GetFileNameWithoutExtension(fontName);
                    }
                    Log($"CaptureFont: styleTypeFace='{styleTypeFace}' fileName='{fileName}' → font='{fontName ?? "null"}'");
                    // A null result is stored as an empty string so that the miss is remembered.
                    lock (_fontCacheLock) { _fontCache[dbText.TextStyleId] = fontName ?? string.Empty; }
                    tr.Commit();
                    return string.IsNullOrEmpty(fontName) ? null : fontName;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and give null, and nothing is cached, so the next call for
                // that style tries again.
                Log("CaptureFont 异常: " + ex.GetType().Name + ": " + ex.Message);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Rhino TextEntity → DBText
        /// 创建 DBText 并设置属性, 由调用方负责加入 ModelSpace
        /// </summary>
        public static DBText ToAutocadDBText(this TextEntity rhinoText)
        {
            var dbText = new DBText();

            dbText.TextString = rhinoText.PlainText;
            // DimensionScale is folded into the height before conversion, because DBText has no
            // separate scale.
            dbText.Height = Rhino.Inside.AutoCAD.Interop.UnitConverter.ToAutoCadLength(rhinoText.TextHeight * rhinoText.DimensionScale);

            // 定位
            dbText.Position = rhinoText.Plane.Origin.ToAutocadPoint3d();
            // The normal comes from the plane's Z axis, while Rotation below is measured only from
            // the X axis's world X and Y parts.
            dbText.Normal = rhinoText.Plane.ZAxis.ToAutocadVector3d();

            // 旋转：计算文字方向向量与初始方向的夹角
            var textDir = rhinoText.Plane.XAxis; // 文字方向
            // Atan2 gives a value in (−π, π], e.g. an X axis of (0,1,0) gives π/2.
            dbText.Rotation = System.Math.Atan2(textDir.Y, textDir.X);

            // 对齐（Justification）
            var (hMode, vMode) = ConvertJustification(rhinoText.Justification);
            // Position and AlignmentPoint both receive the plane origin, so the same point is used
            // whichever one the chosen modes anchor on.
            dbText.HorizontalMode = hMode;
            dbText.VerticalMode = vMode;
            dbText.AlignmentPoint = rhinoText.Plane.Origin.ToAutocadPoint3d();

            return dbText;
        }

        /// <summary>
        /// Rhino's bottom row maps to TextBottom rather than the baseline, and any value outside
        /// the nine named cases becomes left and bottom.
        /// </summary>
        private static (TextHorizontalMode, TextVerticalMode) ConvertJustification(TextJustification justification)
        {
            // Rhino 九宫格对齐 → AutoCAD 水平 (Left/Center/Right) 与竖直 (Bottom/VerticalMid/Top) 模式；其他值按左下处理

            return justification switch
            {
                TextJustification.TopLeft => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop),
                TextJustification.TopCenter => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop),
                TextJustification.TopRight => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextRight, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop),
                TextJustification.MiddleLeft => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid),
                TextJustification.MiddleCenter => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid),
                TextJustification.MiddleRight => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextRight, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid),
                TextJustification.BottomLeft => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBottom),
                TextJustification.BottomCenter => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBottom),
                TextJustification.BottomRight => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextRight, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBottom),
                _ => (Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextLeft, Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBottom)
            };
        }

        // DBText.HorizontalMode/VerticalMode → Rhino TextJustification.
        // 水平: TextCenter → 中列, TextRight → 右列, 其余 (Left/Align/Mid/Fit) → 左列;
        // 竖直: TextVerticalMid → 中行, TextTop → 上行, 其余 (Base/Bottom) → 下行.
        private static TextJustification ConvertDbTextJustification(DBText dbText)
        {
            // The center column is checked first, then the right, and everything else falls
            // through to the left column. The result also drives the origin offset in
            // ComputeRhinoOriginFromDbTextExtents.
            var hMode = dbText.HorizontalMode;
            var vMode = dbText.VerticalMode;
            if (hMode == Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter)
            {
                if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid) return TextJustification.MiddleCenter;
                if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop) return TextJustification.TopCenter;
                return TextJustification.BottomCenter;
            }
            if (hMode == Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextRight)
            {
                if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid) return TextJustification.MiddleRight;
                if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop) return TextJustification.TopRight;
                return TextJustification.BottomRight;
            }
            if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid) return TextJustification.MiddleLeft;
            if (vMode == Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextTop) return TextJustification.TopLeft;
            return TextJustification.BottomLeft;
        }

        #endregion
    }
}
