/*
 * Reacts to AutoCAD text entities (DBText or MText) being erased or unerased, keeping this
 * parameter's persistent data in step. On erase, it finds the first persistent item whose
 * reference serializes to the entity's handle and queues that item's removal through the active
 * canvas's BeginInvoke. On unerase, it looks up the slot recorded for that handle in
 * _nullSlotHandles and restores it once, on AutoCAD's next Idle event. Work is deferred rather
 * than done inside the database callback, and every exception is swallowed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using System;
using System.Windows.Forms;

namespace GartaNex.Components
{
    /// <summary>
    /// Holds Autocad Text objects.
    /// </summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, Autodesk.AutoCAD.DatabaseServices.MText>
    {
        /// <summary>
        /// e.Erased is true for an erase and false for an unerase; each case ends in its own branch
        /// below.
        /// </summary>
        private void OnDbObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try
            {
                var db = sender as Database;

                // Other object types fall through and the handler does nothing.
                if (e.DBObject is Autodesk.AutoCAD.DatabaseServices.DBText
                    || e.DBObject is MText)
                {
                    if (db == null || db.IsDisposed)
                        return;

                    // The hex handle string is the key both for matching item references and for
                    // the null-slot lookup.
                    var handleHex = e.DBObject.Handle.ToString();

                    if (e.Erased)
                    {
                        // ── Ghost slot removal ──
                        int ghostIndex = -1;
                        GH_Path ghostPath = null;
                        foreach (var p in PersistentData.Paths)
                        {
                            var branch = PersistentData.get_DataList(p);
                            if (branch == null)
                                continue;

                            for (int i = 0; i < branch.Count; i++)
                            {
                                var goo = branch[i];

                                if (goo == null || goo.Value == null)
                                    continue;

                                // Matching is case-insensitive, so a handle serialized in either
                                // case still matches.
                                if (!string.Equals(goo.Reference.GetSerializedValue(), handleHex,
                                        StringComparison.OrdinalIgnoreCase))
                                    continue;

                                ghostPath = p;
                                ghostIndex = i;
                                // Together with the check after the inner loop, this exits both
                                // loops, so only the first matching item is removed even if the
                                // handle appears in several branches.
                                break;
                            }

                            if (ghostIndex >= 0)
                                break;
                        }

                        if (ghostIndex >= 0)
                        {
                            // The path and index are copied into locals for the deferred call; if
                            // no canvas is active, nothing is removed.
                            ghostPath = new GH_Path(ghostPath);
                            int idx = ghostIndex;
                            var canvas = Instances.ActiveCanvas;
                            if (canvas != null)
                                canvas.BeginInvoke(new Action(() => RemoveGhostReference(ghostPath, idx)));
                        }

                        return;
                    }

                    // ── Look up the null slot left by the erase ──
                    GH_Path path = null;
                    int index;
                    // Without a recorded entry for this handle, an unerase restores nothing.
                    lock (_nullSlotHandles)
                    {
                        if (!_nullSlotHandles.TryGetValue(handleHex, out var nullSlot))
                            return;
                        (path, index) = nullSlot;
                    }

                    // ── Restore the slot on Idle ──
                    var slotPath = new GH_Path(path);
                    var ownerHandleHex = handleHex;
                    // The handler is declared before it is assigned so the lambda can unsubscribe
                    // itself in finally, making it run once even when the restore throws.
                    EventHandler handler = null;
                    handler = (s, args) =>
                    {
                        try
                        {
                            RestoreNullSlot(slotPath, index, ownerHandleHex);
                        }
                        catch
                        {
                            // Swallow errors so a failed restore doesn't break the node.
                        }
                        finally
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                        }
                    };

                    // If subscribing fails, the slot is not restored.
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler; }
                    catch { /* Silently continue. */ }
                }
            }
            catch
            {
                // Absorb all errors silently to prevent breaking the node.
            }
        }
    }
}
