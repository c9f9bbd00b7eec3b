/*
 * Keeps this parameter subscribed to object-modified and object-erased events on AutoCAD
 * databases, and to document creation so new documents' databases get hooked too. Hooked databases
 * are tracked in the lock-guarded _hookedDbs set, which keeps each one subscribed at most once.
 * UnhookEvents reverses everything and empties the set.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Grasshopper;
using Autodesk.AutoCAD.Runtime;
using NaturalSort;

namespace GartaNex.Components
{
    public partial class Param_AutocadText
      : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        private void UnhookEvents()
        {
            if (!_eventsHooked) return;

        // Clearing the flag before detaching makes a repeated call return at the check above.
        _eventsHooked = false; // idempotent

            try
            {
                // Unsubscribe AutoCAD-level event FIRST to reduce race with CAD thread.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -=
                    OnDocumentCreated;

                // Then unsubscribe DB-level event and clear cache quickly
                lock (_hookedDbs)
                {
                    // An exception from one database is swallowed so the remaining databases are
                    // still detached.
                    foreach (var db in _hookedDbs)
                    {
                        try
                        {
                            db.ObjectModified -= OnDbObjectModified;
                            db.ObjectErased -= OnDbObjectErased;
                        }
                        catch { }
                    }
                    // Emptying the set lets a later EnsureDbHooked subscribe the same database
                    // again.
                    _hookedDbs.Clear();
                }
            }
            catch { }
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            // A null document gives a null database, which EnsureDbHooked ignores.
            try { EnsureDbHooked(e.Document?.Database); } catch { }
        }

        private void EnsureDbHooked(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (db == null || db.IsDisposed) return;

            lock (_hookedDbs)
            {
                // Add returns false for a database already in the set, so handlers are never
                // attached twice.
                if (!_hookedDbs.Add(db)) return; // already hooked
            }
            try
            {
                db.ObjectModified += OnDbObjectModified;
                db.ObjectErased += OnDbObjectErased;
            }
            catch { }
        }
    }
}
