/*
 * Restores this Grasshopper parameter from a saved document and rebuilds a handle-keyed table of
 * "AutoCAD Null" slots (path and index). After the base reader loads persistent data, saved slot
 * records are read back from numbered chunks; then the loaded data is scanned for goo with a null
 * value but a serialized handle, whose positions join the same table and are emptied. Each stage
 * catches its own exceptions, so later stages still run and the base result is returned.
 */
using System;
using NaturalSort.Extension;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Rhino.Geometry;

namespace GartaNex.Components
{
    /// <summary>AutoCAD MText → Rhino TextEntity.</summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            WbLog("参数Read: 被调用");
            bool ok = false;
            // If base.Read throws, the error is logged and ok stays false, but the slot stages
            // below still run.
            try { ok = base.Read(reader); }
            catch (Exception e) { WbLog($"参数Read: base.Read 异常 {e.GetType().Name}: {e.Message}"); }

            // 重建"AutoCAD Null 槽位"表（handle → path/index），供 CollectVolatileData 后把 Null 让渡出去的槽位恢复。
            try
            {
                int nullCount = 0;
                // Only a positive saved count clears and reloads the table; a missing or zero
                // count leaves existing entries untouched.
                if (reader.TryGetInt32("GartaNexNullSlotCount", ref nullCount) && nullCount > 0)
                {
                    lock (_nullSlotHandles)
                    {
                        _nullSlotHandles.Clear();
                        int idx = 0;
                        var chunk = reader.FindChunk("GartaNexNullSlot", idx);
                        // Chunks are read by ascending index until the count is reached or a chunk
                        // is missing; with a count of 3 but only chunks 0 and 1 saved, two entries
                        // load.
                        while (chunk != null && idx < nullCount)
                        {
                            string handle = string.Empty, pathStr = string.Empty; int index = 0;
                            chunk.TryGetString("Handle", ref handle);
                            chunk.TryGetString("Path", ref pathStr);
                            // The first chunk with an empty handle ends loading, skipping any
                            // later chunks.
                            if (string.IsNullOrEmpty(handle)) break;
                            GH_Path path = new GH_Path();
                            if (!string.IsNullOrEmpty(pathStr)) path.FromString(pathStr);
                            chunk.TryGetInt32("Index", ref index);
                            // A repeated handle overwrites its earlier entry, so the last one
                            // wins.
                            _nullSlotHandles[handle] = (path, index);
                            chunk = reader.FindChunk("GartaNexNullSlot", ++idx);
                        }
                    }
                }
            }
            catch { }

            try
            {
                int nullCnt = 0;
                foreach (GH_Path dp in PersistentData.Paths)
                {
                    var branch = PersistentData.get_DataList(dp);
                    if (branch == null) continue;
                    for (int i = 0; i < branch.Count; i++)
                    {
                        var goo = branch[i];
                        if (goo == null) continue;
                        if (goo.Value == null)
                        {
                            // null 内容 goo → 真正的"AutoCAD Null"槽位（有效 goo，只是没内容），让渡给真实输出。记录 Handle 供无头运行后恢复。
                            string handle = goo.Reference?.GetSerializedValue();
                            if (!string.IsNullOrEmpty(handle))
                            {
                                lock (_nullSlotHandles) _nullSlotHandles[handle] = (new GH_Path(dp), i);
                                // The slot is set to null rather than removed, so later items keep
                                // their positions and recorded indices stay valid; null-valued goo
                                // without a handle are left in place.
                                branch[i] = null;
                                nullCnt++;
                            }
                        }
                    }
                }
                if (nullCnt > 0) WbLog(string.Format("参数Read: 置 Null 槽位 {0} 个（Value null goo → null 槽位）", nullCnt));
            }
            catch { }
            // Logging is wrapped so a failure here cannot change the returned result.
            try { WbLog(string.Format("参数Read完成: ok={0} {1}", ok, CountPersistentState())); } catch { }
            return ok;
        }
    }
}
