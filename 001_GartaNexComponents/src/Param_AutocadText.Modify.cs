/*
 * Reacts to AutoCAD modification notices for single-line and multi-line text. It first finds the
 * persisted item whose stored reference equals the changed object's handle. It then compares the
 * drawing's current text and insertion point with the values cached in that item. Only when either
 * differs does it refresh the item from the modified object and queue a message update, canvas
 * redraw and solution recompute on the canvas thread.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Windows.Forms;

namespace GartaNex.Components
{
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        private void OnDbObjectModified(object sender, ObjectEventArgs e)
        {
            // One outer try keeps any failure in lookup or comparison logged inside the handler
            // instead of propagating out of it.
            try
            {
                if (!(e.DBObject is DBText) && !(e.DBObject is MText)) return;
                string handleHex = e.DBObject.Handle.ToString();
                WbLog("Modify事件: handle=" + handleHex + " type=" + e.DBObject.GetType().Name +
                      " persistent数=" + CountPersistentState());

                // 按句柄找目标 goo（匹配不到就忽略，不影响已拾取的其他对象）
                GH_AutocadText target = null;
                // Handles are compared case-insensitively and the loop stops at the first match
                // with a non-null value, so only one item is refreshed even when several share a
                // handle.
                foreach (var member in PersistentData.AllData(true))
                {
                    var t = member as GH_AutocadText;
                    if (t != null && string.Equals(t.Reference.GetSerializedValue(), handleHex, StringComparison.OrdinalIgnoreCase) && t.Value != null)
                    { target = t; break; }
                }
                if (target == null)
                {
                    WbLog("Modify事件: handle=" + handleHex + " 未匹配到 goo（句柄不一致或未拾取）→ 忽略");
                    return;
                }

                var canvas = Instances.ActiveCanvas;
                if (canvas == null)
                {
                    WbLog("Modify事件: handle=" + handleHex + " ActiveCanvas=null → 无法投递重算！");
                    return;
                }

                // 读取 CAD 中当前的文本×位置
                var dbObject = e.DBObject;
                DBText dbText = dbObject as DBText;
                MText mText = dbObject as MText;

                string cadText;
                Point3d cadLoc;
                if (dbText != null)
                {
                    cadText = dbText.TextString ?? string.Empty;
                    cadLoc = dbText.Position.ToRhinoPoint3d();
                }
                else if (mText != null)
                {
                    cadText = mText.Text ?? string.Empty;
                    cadLoc = mText.Location.ToRhinoPoint3d();
                }
                else
                {
                    return;
                }

                // goo 中缓存的文本×位置（用来与 CAD 当前状态比较）
                string gooText = (target.Value != null ? target.Value.Text : null) ?? string.Empty;
                // The cast reaches the converted Rhino geometry, whose plane origin is the cached
                // position compared below.
                var rhinoGeometry = ((GH_AutocadGeometricGoo<MText, RhinoGeometryAdapter<TextEntity>>)target).RhinoGeometry;
                var gooTextEntity = rhinoGeometry != null ? rhinoGeometry.Geometry : null;

                Point3d gooLoc;
                if (gooTextEntity != null)
                {
                    var gooPlane = gooTextEntity.Plane;
                    gooLoc = gooPlane.Origin;
                }
                else
                {
                    WbLog("Modify事件: handle=" + handleHex + " RhinoGeometry=null → 跳过（转换失败？）");
                    return;
                }

                // Movement is the sum of absolute axis differences: a shift of (0.0005, 0.0004, 0)
                // totals 0.0009 and counts as unmoved, while (0.0006, 0.0005, 0) totals 0.0011 and
                // counts as moved.
                bool movedFlag = Math.Abs(cadLoc.X - gooLoc.X) + Math.Abs(cadLoc.Y - gooLoc.Y) + Math.Abs(cadLoc.Z - gooLoc.Z) >= 1e-3;
                // Ordinal comparison makes any character difference, including letter case, count
                // as changed text.
                bool textChangedFlag = !string.Equals(cadText, gooText, StringComparison.Ordinal);

                if (!movedFlag && !textChangedFlag)
                {
                    WbLog("Modify事件: handle=" + handleHex + " 内容/位置未变 → 不刷新");
                    return;
                }

                // 让 goo 从 AutoCAD 重开并重转
                target.RefreshFromOpened(e.DBObject);

                WbLog(string.Format("Modify事件: handle={0} moved={1} cadText='{2}' gooText='{3}' → 刷新+投递重算",
                    handleHex, movedFlag, Trunc(cadText), Trunc(gooText)));

                // 投递到 UI 线程：先刷新标题（不依赖重算），再请求重算
                canvas.BeginInvoke((Action)(() =>
                {
                    try { UpdateMessage(); canvas.Refresh(); }
                    catch (Exception ex) { WbLog("刷新异常: " + ex); }
                    try { ExpireSolutionAuto(); }
                    catch (Exception ex) { WbLog("重算异常: " + ex); }
                }));
            }
            catch (Exception ex)
            {
                WbLog("Modify事件异常: " + ex);
            }
        }
        /// <summary>
        /// Keeps log lines short by cutting text to 40 characters plus an ellipsis, so a
        /// 50-character string logs as its first 40 characters followed by "…".
        /// </summary>
        private static string Trunc(string s) { if (s == null) return "<null>"; return s.Length <= 40 ? s : s.Substring(0, 40) + "…"; }
    }
}
