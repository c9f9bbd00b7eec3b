/*
 * Saves this parameter's state to a Grasshopper file by running the base serialization and then
 * appending the entries held in _nullSlotHandles. Each entry is stored as a handle string together
 * with the data-tree path and index it belongs to, and the method returns true whether or not that
 * second step succeeds.
 */
namespace GartaNex.Components
{
    using System;
    using System.Collections.Generic;
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Data;
    using Grasshopper.Kernel.Parameters;
    using Rhino.Inside.AutoCAD.GrasshopperLibrary;
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>
    /// MText 参数类型
    /// </summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // 先调用基类
            base.Write(writer);
            // Logging sits in its own empty catch so a logging failure cannot stop serialization.
            try { WbLog(string.Format("参数Write: 调用 {0} 幽灵={1}", CountPersistentState(), _nullSlotHandles.Count)); } catch { }

            // 写Handle字符串（rescue用）— 按insertion序收集
            try
            {
                List<KeyValuePair<string, (GH_Path path, int index)>> nullSlots;
                // The entries are copied while the lock is held, so the writer calls below run
                // without holding it.
                lock (_nullSlotHandles)
                {
                    // With no entries, not even the GartaNexNullSlotCount value is written.
                    if (_nullSlotHandles.Count == 0)
                        return true;
                    nullSlots = new List<KeyValuePair<string, (GH_Path path, int index)>>();
                    foreach (var kvp in _nullSlotHandles)
                        nullSlots.Add(new KeyValuePair<string, (GH_Path path, int index)>(kvp.Key, (kvp.Value.Path, kvp.Value.Index)));
                }
                writer.SetInt32("GartaNexNullSlotCount", nullSlots.Count);
                // Chunks are numbered from zero, so three entries give chunks 0, 1 and 2.
                for (int i = 0; i < nullSlots.Count; i++)
                {
                    var chunk = writer.CreateChunk("GartaNexNullSlot", i);
                    chunk.SetString("Handle", nullSlots[i].Key);
                    // The path is stored as its string form.
                    chunk.SetString("Path", nullSlots[i].Value.path.ToString());
                    chunk.SetInt32("Index", nullSlots[i].Value.index);
                }
            }
            catch { /* silent — never crash the file */ }

            // This is reached even after the catch swallowed a failure, which may have left only
            // some chunks written.
            return true;
        }
    }
}
