/*
 * Draws a hatch's pattern as clipped line segments for preview instead of a filled face.
 * TryAddPatternWires finds the pattern's line families through a chain of name and index lookups,
 * builds planar Breps from the hatch loops, and measures the loops in the hatch plane's UV
 * coordinates. For each family it steps parallel lines across that box, makes a padded line across
 * it, intersects it with every Brep face, and adds the pieces either solid or split by the dash
 * pattern. Patterns read from file are loaded once and kept in static fields shared by every call.
 * Exceptions, an empty result and an over-budget line estimate all return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
    /// <summary>
    /// 图案填充（Hatch）预览：用线族（截线按虚线分段）替代实体面预览。
    /// 解析 HatchLineDef → 在 UV 域内按平行线族 × 半周期范围生成平面线段 →
    /// 裁剪到平面 BrepFace 边界 → 按虚线图样分段。
    /// 仅用于预览；失败时由调用方回退到网格面。
    /// </summary>
    public static class HatchPatternPreview
    {
        // 百万级线段会导致求交/分段过慢且内存爆炸；超过上限直接让调用方回退。
        private const int MaxPreviewLines = 600;

        /// <summary>
        /// Cached result of reading patterns from file; it stays null when the read threw.
        /// </summary>
        private static HatchPattern[] _filePatterns;
        /// <summary>
        /// Set before the read is attempted, so a read that fails is not tried again on later
        /// calls.
        /// </summary>
        private static bool _filePatternsLoaded;

        /// <summary>
        /// 若 <paramref name="patternNameHint"/> 能解析出图案线族，则将填充线段追加到 data.Wires 并返回 true；
        /// 否则不修改 data 并返回 false（实体图案、解析失败、容差爆炸等均回退到网格面）。
        /// </summary>
        public static bool TryAddPatternWires(Hatch hatch, IGrasshopperPreviewData data, string patternNameHint = null)
        {
            if (hatch == null) return false;
            var doc = RhinoDoc.ActiveDoc;
            // The active document supplies the tolerance and the hatch pattern table, so without
            // one nothing can be resolved.
            if (doc == null) return false;
            try
            {
                var lineDefs = ResolveLineDefs(hatch, doc, patternNameHint, out var resolvedName);
                if (lineDefs == null || lineDefs.Count == 0)
                {
                    LogReject($"图案线族解析失败 hint={patternNameHint ?? "-"} PatternIndex={hatch.PatternIndex}");
                    return false;
                }

                var tolerance = doc.ModelAbsoluteTolerance;
                var loops = new List<Curve>();
                // Outer and inner loops go into one list so CreatePlanarBreps can treat the inner
                // ones as holes in the faces it builds.
                foreach (var c in hatch.Get3dCurves(true))
                    if (c != null && c.IsValid) loops.Add(c);
                foreach (var c in hatch.Get3dCurves(false))
                    if (c != null && c.IsValid) loops.Add(c);
                if (loops.Count == 0)
                {
                    LogReject("无有效边界环");
                    return false;
                }

                // Several disjoint outer loops can give several Breps; every face of each is
                // intersected later.
                var breps = Brep.CreatePlanarBreps(loops, tolerance);
                if (breps == null || breps.Length == 0)
                {
                    LogReject($"平面Brep构建失败 环数={loops.Count}");
                    return false;
                }

                var plane = hatch.Plane;
                // An invalid hatch plane falls back to the plane of the first loop; if that loop
                // is not planar either, the hatch is rejected.
                if (!plane.IsValid && !loops[0].TryGetPlane(out plane))
                {
                    LogReject("填充平面无效");
                    return false;
                }
                // When the normal is within about 0.08 degrees of world Z (either sign), the axes
                // are replaced by world X and Y, so UV coordinates and pattern angles are measured
                // from world X while the origin is kept.
                if (Math.Abs(plane.Normal * Vector3d.ZAxis) > 0.999999d)
                    plane = new Plane(plane.Origin, Vector3d.XAxis, Vector3d.YAxis);

                var scale = hatch.PatternScale;
                // A zero or negative scale would collapse every offset and dash to nothing, so it
                // is treated as 1.
                if (scale <= 1e-12) scale = 1.0;
                var rotation = hatch.PatternRotation;

                // The hatch base point, expressed in plane parameters, is the UV origin from which
                // every line family is laid out.
                plane.ClosestParameter(hatch.BasePoint, out var ox, out var oy);
                var uvOrigin = new Vector2d(ox, oy);

                var bbox = BoundingBox.Empty;
                // Measuring each loop in plane coordinates makes the box's X and Y the UV range
                // the lines must cover.
                foreach (var loop in loops) bbox.Union(loop.GetBoundingBox(plane));
                if (!bbox.IsValid)
                {
                    LogReject("包围盒无效");
                    return false;
                }
                var corners = bbox.GetCorners();
                var bboxUvs = new Vector2d[corners.Length];
                // All eight corners are kept with Z dropped; the repeated UV pairs do not change
                // the min and max projections taken from them.
                for (int i = 0; i < corners.Length; i++) bboxUvs[i] = new Vector2d(corners[i].X, corners[i].Y);

                // The 3D diagonal of the plane-space box is used only to size the padding that
                // extends each line.
                var span = bbox.Diagonal.Length;
                if (span <= 1e-9)
                {
                    LogReject("跨度过小");
                    return false;
                }

                // 线段数量预算：避免特大边界 + 小图案导致平行线数量爆炸
                var estimate = EstimateLineCount(lineDefs, scale, rotation, uvOrigin, bboxUvs);
                if (estimate > MaxPreviewLines)
                {
                    CurveUpdateLogPublic.Write($"HatchPatternPreview: 预算 {estimate} 超上限 {MaxPreviewLines}，回退网格填充面");
                    return false;
                }

                var added = 0;
                foreach (var def in lineDefs)
                    added += AddLineFamily(hatch, def, scale, rotation, uvOrigin, bboxUvs, span,
                        plane, breps, tolerance, data);

                CurveUpdateLogPublic.Write($"HatchPatternPreview: 生成图案线 {added} 条（图案={resolvedName ?? patternNameHint ?? "-"}）");
                // When lines were resolved but none survived clipping, the plane, box and first
                // family are logged to show why.
                if (added == 0 && lineDefs.Count > 0)
                {
                    var def0 = lineDefs[0];
                    var start = loops[0].PointAtStart;
                    CurveUpdateLogPublic.Write(
                        $"HatchPatternPreview 诊断: est={estimate} scale={scale:F4} rot={rotation:F4} " +
                        $"planeOrg=({plane.OriginX:F2},{plane.OriginY:F2},{plane.OriginZ:F2}) " +
                        $"loopStart=({start.X:F2},{start.Y:F2},{start.Z:F2}) " +
                        $"bbox=({bbox.Min.X:F2},{bbox.Min.Y:F2},{bbox.Min.Z:F2})~({bbox.Max.X:F2},{bbox.Max.Y:F2},{bbox.Max.Z:F2}) " +
                        $"def0 ang={def0.Angle:F4} base=({def0.BaseX:F3},{def0.BaseY:F3}) " +
                        $"off=({def0.OffsetX:F3},{def0.OffsetY:F3}) dash={def0.Dashes.Count} breps={breps.Length}");
                }
                return added > 0;
            }
            catch (Exception ex)
            {
                CurveUpdateLogPublic.Write($"HatchPatternPreview 异常（回退网格填充面）: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gives the same per-family index range that AddLineFamily walks: each box corner is
        /// projected onto the line normal and divided by the spacing. For example, with spacing 2
        /// and projections from -3.1 to 5.2, v runs from -1.55 to 2.6, so indices -2 through 3 give
        /// 6 lines. A family whose lines do not step sideways counts as a single line.
        /// </summary>
        private static int EstimateLineCount(List<WbHatchLineDef> lineDefs, double scale, double rotation,
            Vector2d uvOrigin, Vector2d[] bboxUvs)
        {
            var total = 0;
            foreach (var def in lineDefs)
            {
                var lineRotation = rotation + def.Angle;
                var normal = new Vector2d(-Math.Sin(lineRotation), Math.Cos(lineRotation));
                var uvOffset = ToUvOffset(def, scale, rotation);
                // Signed perpendicular distance between neighbouring lines; a negative value only
                // reverses which index is low, since min and max are taken after the division.
                var spacing = uvOffset * normal;
                if (Math.Abs(spacing) < 1e-9)
                {
                    total++;
                    continue;
                }
                var familyBase = FamilyBase(def, scale, rotation, uvOrigin);
                var min = double.MaxValue;
                var max = double.MinValue;
                foreach (var uv in bboxUvs)
                {
                    var v = ((uv - familyBase) * normal) / spacing;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
                total += (int)Math.Ceiling(max) - (int)Math.Floor(min) + 1;
            }
            return total;
        }

        /// <summary>
        /// Returns the number of wires added for one family; the index range comes from the same
        /// projection as EstimateLineCount, so the budget check covers what is drawn here.
        /// </summary>
        private static int AddLineFamily(Hatch hatch, WbHatchLineDef def, double scale, double rotation,
            Vector2d uvOrigin, Vector2d[] bboxUvs, double span, Plane plane, Brep[] breps,
            double tolerance, IGrasshopperPreviewData data)
        {
            var lineRotation = rotation + def.Angle;
            var direction = new Vector2d(Math.Cos(lineRotation), Math.Sin(lineRotation));
            var normal = new Vector2d(-Math.Sin(lineRotation), Math.Cos(lineRotation));
            var uvOffset = ToUvOffset(def, scale, rotation);
            var familyBase = FamilyBase(def, scale, rotation, uvOrigin);

            // 沿法向的半周期范围
            var spacing = uvOffset * normal;
            int start, end;
            if (Math.Abs(spacing) < 1e-9)
            {
                start = end = 0;
            }
            else
            {
                var min = double.MaxValue;
                var max = double.MinValue;
                foreach (var uv in bboxUvs)
                {
                    var v = ((uv - familyBase) * normal) / spacing;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
                start = (int)Math.Floor(min);
                end = (int)Math.Ceiling(max);
            }

            var dashes = def.Dashes;
            var added = 0;
            // Each step adds the full offset vector, which shifts the line sideways by the spacing
            // and along itself by the offset's along-line part, moving the dash phase from line to
            // line.
            for (int half = start; half <= end; half++)
            {
                var lineBase = familyBase + half * uvOffset;
                // 沿线方向的跨度区间（覆盖边界盒）
                double minAlong = double.MaxValue, maxAlong = double.MinValue;
                // The extent along the line is measured from this line's own base so the line
                // spans the whole box.
                foreach (var uv in bboxUvs)
                {
                    var along = (uv - lineBase) * direction;
                    minAlong = Math.Min(minAlong, along);
                    maxAlong = Math.Max(maxAlong, along);
                }
                // A box that is flat along the line direction gives no length to draw.
                if (maxAlong - minAlong <= 1e-9) continue;

                // For example, a diagonal of 100 with tolerance 0.01 extends each end by 1.01, so
                // the endpoints lie outside the face and the intersection returns the inside
                // interval rather than touching an end.
                var pad = (span * 0.01) + tolerance; // 跨度伸长，确保端点落在实体外（求交命中区间）
                var p0 = plane.PointAt(lineBase.X + direction.X * (minAlong - pad),
                    lineBase.Y + direction.Y * (minAlong - pad));
                var p1 = plane.PointAt(lineBase.X + direction.X * (maxAlong + pad),
                    lineBase.Y + direction.Y * (maxAlong + pad));
                // The UV endpoints are mapped back to world space through the plane before
                // intersecting.
                var line = new LineCurve(p0, p1);

                foreach (var brep in breps)
                {
                    foreach (var face in brep.Faces)
                    {
                        Curve[] curves;
                        try
                        {
                            // Overlap curves are the parts of the line that lie on the face, which
                            // clips it to the loops including holes; a face that throws is skipped
                            // and the others are still tried.
                            if (!Intersection.CurveBrepFace(line, face, tolerance, out curves, out _)) continue;
                        }
                        catch
                        {
                            continue;
                        }
                        if (curves == null) continue;
                        foreach (var seg in curves)
                        {
                            if (seg == null) continue;
                            // A line with no dash entries is drawn as one solid piece.
                            if (dashes.Count == 0)
                            {
                                data.Wires.Add(seg);
                                added++;
                            }
                            else
                            {
                                added += AddDashedSegments(seg, lineBase, direction, scale, dashes, plane, data);
                            }
                        }
                    }
                }
            }
            return added;
        }

        /// <summary>按虚线图样（CAD 约定：正=笔画，负=间隔）对线段沿行参数 u 分段并逐段加入预览线；
        /// 返回加入的段数。</summary>
        private static int AddDashedSegments(Curve segment, Vector2d lineBase, Vector2d u, double scale,
            List<double> dashes, Plane plane, IGrasshopperPreviewData data)
        {
            // The segment's ends are brought back into UV and measured along the line from its
            // base, then divided by scale so positions are in the same unscaled units as the dash
            // lengths.
            plane.ClosestParameter(segment.PointAtStart, out var ax, out var ay);
            plane.ClosestParameter(segment.PointAtEnd, out var bx, out var by);
            var ua = (new Vector2d(ax, ay) - lineBase) * u / scale;
            var ub = (new Vector2d(bx, by) - lineBase) * u / scale;
            // The intersection curve may run in either direction, so the ends are ordered before
            // walking forward.
            if (ub < ua) (ua, ub) = (ub, ua);

            double period = 0;
            foreach (var d in dashes) period += Math.Abs(d);
            // A pattern whose dash lengths all sum to about zero has no usable period and the
            // segment is drawn solid.
            if (period <= 1e-12)
            {
                data.Wires.Add(segment);
                return 1;
            }

            // u 相对图样原点（lineBase 的 u=0）的取模，算出起始处的图样相位
            var phase = ua % period;
            if (phase < 0) phase += period;

            int j = 0;
            double patPos = 0;
            // Finds the dash the phase falls in; with the example above, phase 0.4 lies inside the
            // first dash of length 0.5, so j stays 0 and patPos stays 0.
            for (; j < dashes.Count; j++)
            {
                var len = Math.Abs(dashes[j]);
                if (phase < patPos + len - 1e-12) break;
                patPos += len;
            }
            // Rounding can leave phase at the period end itself; this wraps to the start of the
            // pattern, where the walk is not yet into the first dash.
            if (j >= dashes.Count)
            {
                j = 0;
                patPos = 0;
                phase = 0;
            }

            int added = 0;
            double cur = ua;
            // How far into the current dash the walk starts; in the example it is 0.4, so the
            // first piece runs from 1.9 to 2.0 before moving to the gap.
            double within = phase - patPos;
            while (cur < ub - 1e-9)
            {
                var dashLen = Math.Abs(dashes[j]);
                // The last piece is cut at the segment end, so a dash never extends past the
                // clipped boundary.
                var next = Math.Min(cur + (dashLen - within), ub);
                // Only positive entries are drawn; gaps and zero-length entries just advance the
                // position.
                if (dashes[j] > 0 && next > cur + 1e-9)
                {
                    // Pattern positions are multiplied by scale again to return to UV before
                    // mapping to world points.
                    var pa = lineBase + u * (cur * scale);
                    var pb = lineBase + u * (next * scale);
                    data.Wires.Add(new LineCurve(plane.PointAt(pa.X, pa.Y), plane.PointAt(pb.X, pb.Y)));
                    added++;
                }
                cur = next;
                // After the first partial dash every later dash starts at its beginning, which is
                // why within is reset.
                j = (j + 1) % dashes.Count;
                within = 0;
            }
            return added;
        }

        private static Vector2d FamilyBase(WbHatchLineDef def, double scale, double rotation, Vector2d uvOrigin)
        {
            // The pattern base point is already in pattern coordinates, so only the hatch rotation
            // applies; the offsets of ToUvOffset are along the line and are turned by its angle.
            var o = new Vector2d(def.BaseX, def.BaseY) * scale;
            return uvOrigin + Rotate(o.X, o.Y, rotation);
        }

        /// <summary>
        /// The offset is given in the line's own frame, so it is turned by the line angle, scaled,
        /// then turned by the hatch rotation. For angle 45 degrees and offset (0, 1), the result is
        /// scale times (-0.707, 0.707), whose dot with the line normal is exactly the scale, the
        /// spacing between lines.
        /// </summary>
        private static Vector2d ToUvOffset(WbHatchLineDef def, double scale, double rotation)
        {
            var o = Rotate(def.OffsetX, def.OffsetY, def.Angle) * scale;
            return Rotate(o.X, o.Y, rotation);
        }

        /// <summary>
        /// Counter-clockwise rotation of a 2D vector by the given angle in radians.
        /// </summary>
        private static Vector2d Rotate(double x, double y, double radians)
        {
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new Vector2d(x * cos - y * sin, x * sin + y * cos);
        }

        private static void LogReject(string reason)
        {
            CurveUpdateLogPublic.Write("HatchPatternPreview: 回退网格面（" + reason + "）");
        }

        /// <summary>
        /// Candidate names are, in order, the hint, a name stored in the hatch's user dictionary,
        /// and the name of the pattern at the hatch's index. They are tried against the document
        /// table, then the indexed pattern itself, then patterns read from file by case-insensitive
        /// name, then AcadPatternResolver. The first source giving lines wins and sets
        /// resolvedName; null means none did.
        /// </summary>
        private static List<WbHatchLineDef> ResolveLineDefs(Hatch hatch, RhinoDoc document, string patternNameHint, out string resolvedName)
        {
            resolvedName = null;
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(patternNameHint)) candidates.Add(patternNameHint);
            try
            {
                if (hatch.UserDictionary.TryGetString("GartaNex.HatchPattern", out var stamped)
                    && !string.IsNullOrWhiteSpace(stamped))
                    candidates.Add(stamped);
            }
            catch
            {
                // ignore
            }

            HatchPattern byIndex = null;
            try
            {
                if (hatch.PatternIndex >= 0) byIndex = document.HatchPatterns.FindIndex(hatch.PatternIndex);
            }
            catch
            {
                // ignore
            }
            if (byIndex != null && !string.IsNullOrWhiteSpace(byIndex.Name)) candidates.Add(byIndex.Name);

            // The same name may appear more than once; repeating a lookup gives the same answer
            // and costs only time.
            foreach (var name in candidates)
            {
                try
                {
                    var pattern = document.HatchPatterns.FindName(name);
                    var defs = ToLineDefs(pattern);
                    if (defs != null) { resolvedName = name; return defs; }
                }
                catch
                {
                    // 忽略单个候选名解析失败
                }
            }

            // 名称均未命中时使用索引命中项
            var fromIndex = ToLineDefs(byIndex);
            if (fromIndex != null)
            {
                resolvedName = byIndex.Name;
                return fromIndex;
            }

            foreach (var name in candidates)
            {
                try
                {
                    var fromFile = GetFilePatterns()?.FirstOrDefault(fp =>
                        fp != null && string.Equals(fp.Name, name, StringComparison.OrdinalIgnoreCase));
                    var defs = ToLineDefs(fromFile);
                    if (defs != null) { resolvedName = name; return defs; }
                }
                catch
                {
                    // ignore
                }
            }

            // 最后回退到内置图案解析
            foreach (var name in candidates)
            {
                var defs = AcadPatternResolver.GetLineDefs(name);
                if (defs != null && defs.Count > 0)
                {
                    resolvedName = name;
                    return defs;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies each valid hatch line into a definition; null instead of an empty list lets the
        /// caller move on to the next source.
        /// </summary>
        private static List<WbHatchLineDef> ToLineDefs(HatchPattern pattern)
        {
            if (pattern == null) return null;
            try
            {
                var lines = pattern.HatchLines;
                if (lines == null) return null;
                var defs = new List<WbHatchLineDef>();
                foreach (var line in lines)
                {
                    if (line == null || !line.IsValid) continue;
                    var def = new WbHatchLineDef
                    {
                        Angle = line.Angle,
                        BaseX = line.BasePoint.X,
                        BaseY = line.BasePoint.Y,
                        OffsetX = line.Offset.X,
                        OffsetY = line.Offset.Y
                    };
                    try
                    {
                        var count = line.DashCount;
                        for (int i = 0; i < count; i++) def.Dashes.Add(line.DashAt(i));
                    }
                    catch
                    {
                        // If any dash cannot be read, the line keeps no dashes and is drawn solid
                        // instead of with a partial pattern.
                        def.Dashes.Clear();
                    }
                    defs.Add(def);
                }
                return defs.Count > 0 ? defs : null;
            }
            catch
            {
                return null;
            }
        }

        private static HatchPattern[] GetFilePatterns()
        {
            // The first call fixes the result for all later calls, including a null result from a
            // failed read.
            if (_filePatternsLoaded) return _filePatterns;
            _filePatternsLoaded = true;
            try
            {
                _filePatterns = HatchPattern.ReadFromFile(null, true);
            }
            catch
            {
                _filePatterns = null;
            }
            return _filePatterns;
        }
    }
}
