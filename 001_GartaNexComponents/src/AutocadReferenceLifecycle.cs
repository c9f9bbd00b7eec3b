/*
 * Detaches AutoCAD-backed goo from a parameter's data and later reattaches it by looking each
 * object up again in the active document. Invalidate records each goo's path and index in a
 * caller-owned slot list and nulls that entry in persistent and volatile data. Restore walks the
 * same list, rebuilds each goo, writes it back to the same position, and removes only the slots it
 * wrote. Restore must therefore receive the list that Invalidate filled.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Interop;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace GartaNex.Components
{
    internal static class AutocadReferenceLifecycle
    {
        /// <summary>
        /// Records where a goo was taken from, as a branch path and a position within that branch.
        /// </summary>
        internal sealed class Slot
        {
            internal IGH_Goo Goo { get; set; }
            internal GH_Path Path { get; set; }
            internal int Index { get; set; }
        }

        internal static void Invalidate<TGoo>(Param_AutocadDocumentObjectBase<TGoo> parameter, List<Slot> slots)
            where TGoo : class, IGH_Goo
        {
            Invalidate(parameter.PersistentStoredData, parameter.VolatileData, slots);
        }

        internal static void Invalidate(IGH_Structure persistent, IGH_Structure volatileData, List<Slot> slots)
        {
            // Clearing first discards slots from an earlier Invalidate that were never restored
            // instead of merging them.
            slots.Clear();
            if (persistent == null) return;
            try
            {
                foreach (GH_Path path in persistent.Paths)
                {
                    IList branch = persistent.get_Branch(path);
                    if (branch == null) continue;
                    for (int i = 0; i < branch.Count; i++)
                    {
                        var goo = branch[i] as IGH_Goo;
                        if (goo == null) continue;
                        slots.Add(new Slot
                        {
                            Goo = goo,
                            Path = new GH_Path(path),
                            Index = i
                        });

                        // Nulling instead of removing keeps branch counts unchanged, so the stored
                        // index still points at the same position on restore.
                        branch[i] = null;
                        try
                        {
                            // If volatile data is missing, shorter, or throws, only the persistent
                            // entry is cleared.
                            IList volatileBranch = volatileData == null ? null : volatileData.get_Branch(new GH_Path(path));
                            if (volatileBranch != null && i < volatileBranch.Count)
                            {
                                volatileBranch[i] = null;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        internal static bool Restore<TGoo>(Param_AutocadDocumentObjectBase<TGoo> parameter, List<Slot> slots)
            where TGoo : class, IGH_Goo
        {
            return Restore(parameter.PersistentStoredData, parameter.VolatileData, slots);
        }

        internal static bool Restore(IGH_Structure persistent, IGH_Structure volatileData, List<Slot> slots)
        {
            // An empty list returns false without touching either structure.
            if (slots.Count == 0) return false;
            var restoredSlots = new List<Slot>();
            foreach (var slot in slots)
            {
                try
                {
                    IGH_Goo restored = RestoreGoo(slot.Goo);
                    if (persistent != null)
                    {
                        IList branch = persistent.get_Branch(slot.Path);
                        // A slot is left in the list and nothing is written if its goo cannot be
                        // rebuilt or its branch is gone or now shorter than the stored index.
                        if (restored != null && restored.IsValid && branch != null && slot.Index < branch.Count)
                        {
                            branch[slot.Index] = restored;
                            try
                            {
                                IList volatileBranch = volatileData == null ? null : volatileData.get_Branch(slot.Path);
                                if (volatileBranch != null && slot.Index < volatileBranch.Count)
                                {
                                    // Volatile data gets a duplicate rather than the instance
                                    // stored in persistent data. If duplicating throws, the same
                                    // instance is used.
                                    try { volatileBranch[slot.Index] = restored.Duplicate(); }
                                    catch { volatileBranch[slot.Index] = restored; }
                                }
                            }
                            catch { }
                            // Slots written back are removed from the caller's list below. Slots
                            // that failed stay behind for a later Restore call.
                            restoredSlots.Add(slot);
                        }
                    }
                }
                catch { }
            }
            // Removal waits until after the loop because the list cannot change while it is being
            // enumerated.
            foreach (var slot in restoredSlots) slots.Remove(slot);
            // Returns true when at least one slot was written back, even if others remain.
            return restoredSlots.Count > 0;
        }

        private static IGH_Goo RestoreGoo(IGH_Goo goo)
        {
            try
            {
                IAutocadDocument document = RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument;
                long handle = GetHandleValue(goo);
                var reference = goo as IGH_AutocadReferenceDatabaseObject;
                var namedId = goo as GH_NamedId;
                // Without an active document nothing can be looked up, so the goo is kept only if
                // it still reports valid.
                if (document == null) return goo.IsValid ? goo : null;
                if (handle > 0)
                {
                    var current = document.GetObjectByHandle(handle);
                    if (current != null && current.IsValid)
                    {
                        // Object-id and named-id goo become new instances carrying the current id,
                        // and the name is kept for named ids. Other types cast the found object
                        // into the existing goo.
                        if (goo is GH_AutocadObjectId) return new GH_AutocadObjectId(current.Id);
                        if (namedId != null && namedId.Value != null)
                            return new GH_NamedId(new NamedId(namedId.Value.Name, current.Id));
                        return goo.CastFrom(current) ? goo : null;
                    }
                }
                // Reached when there is no readable handle or the lookup fails. Reference goo then
                // refreshes itself and is kept only if it becomes valid.
                if (reference != null)
                {
                    reference.GetUpdatedObject();
                    return goo.IsValid ? goo : null;
                }
                return null;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns 0 when no handle can be read. Reference handles are parsed as hexadecimal text,
        /// so "1A" gives 26.
        /// </summary>
        private static long GetHandleValue(IGH_Goo goo)
        {
            var objectId = goo as GH_AutocadObjectId;
            if (objectId != null && objectId.Value != null) return objectId.Value.Value;
            var namedId = goo as GH_NamedId;
            if (namedId != null)
            {
                if (namedId.Value?.ObjectId == null) return 0;
                return namedId.Value.ObjectId.Value;
            }
            var reference = goo as IGH_AutocadReference;
            if (reference != null)
            {
                long value;
                string serialized = reference.Reference == null ? null : reference.Reference.GetSerializedValue();
                if (long.TryParse(serialized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) return value;
            }
            return 0;
        }
    }
}
