/*
 * Decides whether an AutoCAD document change affects any of the given block records, first by a
 * recent-invalidation check on each record, then by the owner of each changed entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Rhino.Inside.AutoCAD.Core;


namespace GartaNex.Components
{
    internal static class BlockDefinitionChangeMatcher
    {
        public static bool TouchesBlockContent(
            Rhino.Inside.AutoCAD.Core.Interfaces.IAutocadDocumentChange change,
            bool includeModified,
            IReadOnlyCollection<ObjectId> recordIds)
        {
            // With no records the scans below are skipped and the answer is false.
            if (recordIds.Count == 0)
                return false;

            foreach (var id in recordIds)
            {
                if (Rhino.Inside.AutoCAD.Interop.AutocadRhinoBlockBridge
                    .WasRecentlyInvalidated(id, 15d))
                    return true;
            }

            // When includeModified is true the change itself is enumerated as database objects;
            // otherwise only its added-or-updated and erased objects are scanned.
            var changes = includeModified
                ? (IEnumerable<Rhino.Inside.AutoCAD.Core.Interfaces.IDbObject>)change
                : change.GetAffectedObjects(Rhino.Inside.AutoCAD.Core.ChangeType.AddedOrUpdated).Concat(
                    change.GetAffectedObjects(Rhino.Inside.AutoCAD.Core.ChangeType.Erased));

            foreach (var changed in changes)
            {
                // An exception while reading one object skips only that object and the scan goes
                // on.
                try
                {
                    if (!(changed is Rhino.Inside.AutoCAD.Interop.AutocadDbObjectWrapper wrapper)) continue;
                    if (!(wrapper.AutocadObject is Entity entity)) continue;
                    var owner = entity.OwnerId;
                    // An entity with an invalid owner id counts as touching block content.
                    if (!owner.IsValid) return true;
                    if (recordIds.Contains(owner)) return true;
                    if (Rhino.Inside.AutoCAD.Interop.AutocadRhinoBlockBridge.IsDescendantOfAny(owner, recordIds)) return true;
                }
                catch { }
            }
            return false;
        }
    }
}
