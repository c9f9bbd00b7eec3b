/*
 * Converts AutoCAD block definitions and block references into Rhino instance definitions and
 * Grasshopper instance-reference values, caching each converted block per drawing database. Each
 * public conversion opens its AutoCAD object in a read transaction, resolves the block table
 * record and calls EnsureInstanceDefinition. That method reuses a cached Rhino definition or
 * rebuilds it by converting each visible entity, recursing into nested references. While
 * converting, child-to-parent links between records are recorded. Database handlers hooked on
 * first use then drop a changed record and all its recorded ancestors from the cache, stamping
 * times for WasRecentlyInvalidated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Inside.AutoCAD.Core.State;
using Rhino.Geometry;
using InstanceReference = Rhino.Geometry.InstanceReferenceGeometry;
using Exception = System.Exception;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Hatch = Autodesk.AutoCAD.DatabaseServices.Hatch;
using Dimension = Autodesk.AutoCAD.DatabaseServices.Dimension;
using Leader = Autodesk.AutoCAD.DatabaseServices.Leader;

namespace Rhino.Inside.AutoCAD.Interop
{
    public static class AutocadRhinoBlockBridge
    {
        /// <summary>
        /// Pairs a Rhino definition with the block name it was created under;
        /// EnsureInstanceDefinition looks that name up again and compares ids, so a definition
        /// deleted or replaced in Rhino is detected and rebuilt.
        /// </summary>
        private sealed class CacheEntry
        {
            public InstanceDefinition Definition { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Nesting limit: the first requested block is depth 0, and a record reached at depth 16
        /// drops its own nested references, so at most 17 levels of definitions are converted.
        /// </summary>
        private const int _maxDepth = 16;

        /// <summary>
        /// Per drawing database, maps a block table record id to its converted Rhino definition;
        /// entries leave by invalidation, by document destruction or by ShutdownAll.
        /// </summary>
        private static readonly ConcurrentDictionary<Database, ConcurrentDictionary<ObjectId, CacheEntry>> _cache =
            new ConcurrentDictionary<Database, ConcurrentDictionary<ObjectId, CacheEntry>>();
        /// <summary>
        /// Databases whose change events are hooked, with the file name read at hooking time, which
        /// is the only key OnDocumentDestroyed can match on.
        /// </summary>
        private static readonly ConcurrentDictionary<Database, string> _hookedDatabases =
            new ConcurrentDictionary<Database, string>();
        /// <summary>
        /// 0 until the DocumentDestroyed handler has been subscribed, then 1; switched atomically
        /// in EnsureHooked.
        /// </summary>
        private static int _documentHooked;

        /// <summary>
        /// Per database, maps a child record id to the set of record ids whose definitions
        /// reference it; the byte values carry nothing, the inner dictionary serves as a concurrent
        /// set.
        /// </summary>
        private static readonly ConcurrentDictionary<Database, ConcurrentDictionary<ObjectId, ConcurrentDictionary<ObjectId, byte>>> _containment =
            new ConcurrentDictionary<Database, ConcurrentDictionary<ObjectId, ConcurrentDictionary<ObjectId, byte>>>();

        /// <summary>
        /// UTC time of the latest invalidation per record id, shared across all databases; pruned
        /// and read by WasRecentlyInvalidated.
        /// </summary>
        private static readonly ConcurrentDictionary<ObjectId, DateTime> _recentInvalidations =
            new ConcurrentDictionary<ObjectId, DateTime>();

        public static Grasshopper.Rhinoceros.Model.ModelInstanceDefinition ToModelInstanceDefinition(AutocadBlockTableRecordWrapper wrapper)
        {
            try
            {
                var record = OpenBlockTableRecord(InteropConverter.Unwrap(wrapper.Id), out var transaction);
                if (record == null || transaction == null)
                    return null;

                using (transaction)
                {
                    // Depth 0 marks the top of the nesting; a still-valid cached definition is
                    // returned without reading the block's entities.
                    var definition = EnsureInstanceDefinition(record, transaction, 0);
                    // The transaction only reads, so committing ends it without changing the
                    // drawing.
                    transaction.Commit();
                    return definition == null ? null : new ModelInstanceDefinition(definition);
                }
            }
            catch (Exception ex)
            {
                // Any failure, Rhino-side ones included, is logged and reported as null instead of
                // thrown.
                CurveUpdateLogPublic.Write("[图块转换] 块定义→模型图块定义失败: " + ex.Message);
                return null;
            }
        }

        public static Grasshopper.Rhinoceros.Model.ModelInstanceDefinition ToModelInstanceDefinition(AutocadBlockReferenceWrapper wrapper)
        {
            try
            {
                var blockReference = OpenBlockReference(InteropConverter.Unwrap(wrapper.Id), out var transaction);
                if (blockReference == null || transaction == null)
                    return null;

                using (transaction)
                {
                    // The reference's anonymous record, when it has one, holds what this reference
                    // actually displays, and it gets its own cache entry and Rhino definition
                    // under its own name.
                    var record = GetEffectiveRecord(blockReference, transaction);
                    var definition = record == null ? null : EnsureInstanceDefinition(record, transaction, 0);
                    transaction.Commit();
                    return definition == null ? null : new ModelInstanceDefinition(definition);
                }
            }
            catch (Exception ex)
            {
                CurveUpdateLogPublic.Write("[图块转换] 块引例→模型图块定义失败: " + ex.Message);
                return null;
            }
        }

        public static GH_InstanceReference ToGHInstanceReference(AutocadBlockReferenceWrapper wrapper)
        {
            try
            {
                var blockReference = OpenBlockReference(InteropConverter.Unwrap(wrapper.Id), out var transaction);
                if (blockReference == null || transaction == null)
                    return null;

                using (transaction)
                {
                    var record = GetEffectiveRecord(blockReference, transaction);
                    if (record == null)
                    {
                        // Committing on the early returns too ends the read transaction before the
                        // using block disposes it.
                        transaction.Commit();
                        return null;
                    }
                    var definition = EnsureInstanceDefinition(record, transaction, 0);
                    if (definition == null)
                    {
                        transaction.Commit();
                        return null;
                    }
                    // The reference's full placement matrix becomes the Rhino instance transform,
                    // applied to a definition whose base point is the Rhino origin.
                    var transform = ToRhinoTransform(blockReference.BlockTransform);
                    var instanceRef = new InstanceReference(definition.Id, transform);
                    var modelDef = new ModelInstanceDefinition(definition);
                    transaction.Commit();
                    return new GH_InstanceReference(instanceRef, modelDef);
                }
            }
            catch (Exception ex)
            {
                CurveUpdateLogPublic.Write("[图块转换] 块引例→图块引例失败: " + ex.Message);
                return null;
            }
        }

        public static GH_InstanceReference ToGHInstanceReference(AutocadBlockTableRecordWrapper wrapper)
        {
            try
            {
                var record = OpenBlockTableRecord(InteropConverter.Unwrap(wrapper.Id), out var transaction);
                if (record == null || transaction == null)
                    return null;

                using (transaction)
                {
                    var definition = EnsureInstanceDefinition(record, transaction, 0);
                    if (definition == null)
                    {
                        transaction.Commit();
                        return null;
                    }
                    // A bare definition has no placement, so the reference uses the identity
                    // transform and shows the block at its own coordinates.
                    var instanceRef = new InstanceReference(definition.Id, Transform.Identity);
                    var modelDef = new ModelInstanceDefinition(definition);
                    transaction.Commit();
                    return new GH_InstanceReference(instanceRef, modelDef);
                }
            }
            catch (Exception ex)
            {
                CurveUpdateLogPublic.Write("[图块转换] 块定义→图块引例失败: " + ex.Message);
                return null;
            }
        }

        public static AutocadBlockTableRecordWrapper FindBlockTableRecordByName(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                // Only the active drawing is searched; a block of the same name in another open
                // drawing is not found.
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                    return null;

                var database = document.Database;
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    if (!blockTable.Has(name))
                    {
                        transaction.Abort();
                        return null;
                    }

                    var record = (BlockTableRecord)transaction.GetObject(blockTable[name], OpenMode.ForRead);
                    // Layout records such as model space sit in the block table beside ordinary
                    // blocks and are refused, as EnsureInstanceDefinition would refuse them too.
                    if (record.IsLayout)
                    {
                        transaction.Abort();
                        return null;
                    }

                    var wrapper = new AutocadBlockTableRecordWrapper(record);
                    transaction.Commit();
                    return wrapper;
                }
            }
            catch (Exception ex)
            {
                CurveUpdateLogPublic.Write($"[图块转换] 按名查找块定义失败({name}): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the record's Rhino definition from cache when it still exists in the active
        /// Rhino document, else rebuilds it; depth counts levels below the first requested block.
        /// Returns null with no active Rhino document, for layout records, or when Rhino refuses
        /// the definition.
        /// </summary>
        private static InstanceDefinition EnsureInstanceDefinition(BlockTableRecord record, Transaction transaction, int depth)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;
            if (record.IsLayout)
                return null;

            var database = record.Database;
            // Hooking precedes any caching, so every database holding cached entries also reports
            // the changes that invalidate them.
            EnsureHooked(database);

            var bucket = _cache.GetOrAdd(database, _ => new ConcurrentDictionary<ObjectId, CacheEntry>());
            if (bucket.TryGetValue(record.ObjectId, out var cached))
            {
                // Matching both name and id confirms the cached definition hasn't been deleted or
                // replaced in Rhino since it was stored.
                var existing = doc.InstanceDefinitions.Find(cached.Name);
                if (existing != null && existing.Id == cached.Definition.Id)
                    return existing;
                bucket.TryRemove(record.ObjectId, out _);
            }

            // A definition already holding this name in Rhino is removed before adding, the two
            // true arguments being Rhino's delete-references and quiet flags, so the new one can
            // take the name.
            var stale = doc.InstanceDefinitions.Find(record.Name);
            if (stale != null)
                doc.InstanceDefinitions.Delete(stale.Index, true, true);

            var geometry = new System.Collections.Generic.List<GeometryBase>();
            var attributes = new System.Collections.Generic.List<ObjectAttributes>();
            // Only visible entities that convert are kept; a skipped entity adds nothing to either
            // list, so geometry and attributes stay paired one to one.
            foreach (ObjectId entityId in record)
            {
                if (!(transaction.GetObject(entityId, OpenMode.ForRead) is Entity entity))
                    continue;
                if (!entity.Visible)
                    continue;

                // Nested references recurse from here, so their definitions are added to Rhino
                // before this one that refers to them.
                var geo = ConvertEntity(entity, transaction, depth, record.ObjectId);
                if (geo == null)
                    continue;

                geometry.Add(geo);
                // Default attributes: layer, color and other entity properties are not carried
                // into the definition.
                attributes.Add(new ObjectAttributes());
            }

            // The base point is the Rhino origin and the description empty; a negative index means
            // Rhino refused the definition.
            int index = doc.InstanceDefinitions.Add(
                record.Name,
                string.Empty,
                Point3d.Origin,
                geometry,
                attributes);

            if (index < 0)
            {
                CurveUpdateLogPublic.Write("[图块转换] Rhino 侧创建图块定义失败: " + record.Name);
                return null;
            }

            var instanceDefinition = doc.InstanceDefinitions[index];
            // Cached under the record id, with the name kept for the validity check at the top.
            bucket[record.ObjectId] = new CacheEntry
            {
                Definition = instanceDefinition,
                Name = record.Name
            };
            return instanceDefinition;
        }

        /// <summary>
        /// Converts one entity of the record being built into Rhino geometry, or null when its type
        /// is unsupported, the nesting limit is reached or conversion throws; parentRecordId is
        /// that record, used to link nested blocks to it.
        /// </summary>
        private static GeometryBase ConvertEntity(Entity entity, Transaction transaction, int depth, ObjectId parentRecordId)
        {
            try
            {
                switch (entity)
                {
                    case BlockReference nested:
                        // Example: while building a record at depth 16 its nested references are
                        // dropped; at depth 15 they recurse with depth 16.
                        if (depth >= _maxDepth)
                            return null;
                        var nestedRecord = GetEffectiveRecord(nested, transaction);
                        if (nestedRecord == null)
                            return null;
                        // The link is recorded before the child is converted, so it exists even
                        // when that conversion fails or comes from cache.
                        RegisterContainment(nestedRecord.Database, nestedRecord.ObjectId, parentRecordId);
                        var nestedDef = EnsureInstanceDefinition(nestedRecord, transaction, depth + 1);
                        if (nestedDef == null)
                            return null;
                        return new InstanceReference(nestedDef.Id, ToRhinoTransform(nested.BlockTransform));

                    case DBPoint dbPoint:
                        return new Rhino.Geometry.Point(dbPoint.Position.ToRhinoPoint3d());

                    // Single-line text goes through a temporary MText, so both text kinds share
                    // one conversion.
                    case DBText dbText:
                        return dbText.ConvertToMText().ToRhinoTextEntity();

                    case MText mText:
                        return mText.ToRhinoTextEntity();

                    case Hatch hatch:
                        return hatch.ToRhinoHatch();

                    case Dimension dimension:
                        return dimension.ToRhinoDimension();

                    case MLeader mleader:
                        return mleader.ToRhinoLeader();

                    // Leader derives from Curve in AutoCAD, so it is matched before the Curve
                    // case, which comes last and takes every curve type not matched above.
                    case Leader leader:
                        return leader.ToRhinoLeader();

                    case SubDMesh subdMesh:
                        return subdMesh.ToRhinoMesh();

                    case PolygonMesh polyMesh:
                        return polyMesh.ToRhinoMesh();

                    case PolyFaceMesh polyFaceMesh:
                        return polyFaceMesh.ToRhinoMesh();

                    case Curve curve:
                        return curve.ToRhinoCurve();

                    // Any other entity type is dropped without a log entry.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Only this entity is skipped; the block goes on converting its remaining
                // entities.
                CurveUpdateLogPublic.Write("[图块转换] 块内实体转换跳过(" + entity.GetType().Name + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Prefers the reference's anonymous record when valid, as with dynamic blocks whose
        /// displayed geometry lives there, over its named record; yields null when the id is no
        /// block record.
        /// </summary>
        private static BlockTableRecord GetEffectiveRecord(BlockReference blockReference, Transaction transaction)
        {
            var recordId = blockReference.AnonymousBlockTableRecord.IsValid
                ? blockReference.AnonymousBlockTableRecord
                : blockReference.BlockTableRecord;
            return transaction.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
        }

        /// <summary>
        /// Copies the 4x4 matrix entry by entry with rows and columns unchanged, since both
        /// libraries keep translation in the last column; a pure move by (10, 20, 5) gives M03 =
        /// 10, M13 = 20, M23 = 5.
        /// </summary>
        private static Rhino.Geometry.Transform ToRhinoTransform(Autodesk.AutoCAD.Geometry.Matrix3d matrix)
        {
            return new Rhino.Geometry.Transform
            {
                M00 = matrix[0, 0], M01 = matrix[0, 1], M02 = matrix[0, 2], M03 = matrix[0, 3],
                M10 = matrix[1, 0], M11 = matrix[1, 1], M12 = matrix[1, 2], M13 = matrix[1, 3],
                M20 = matrix[2, 0], M21 = matrix[2, 1], M22 = matrix[2, 2], M23 = matrix[2, 3],
                M30 = matrix[3, 0], M31 = matrix[3, 1], M32 = matrix[3, 2], M33 = matrix[3, 3]
            };
        }

        /// <summary>
        /// Starts a transaction only for a valid, non-erased id; the caller owns and must dispose
        /// it. The out transaction is null whenever the record is null: a transaction started for
        /// an id that is no block record, or whose lookup throws, is ended here.
        /// </summary>
        private static BlockTableRecord OpenBlockTableRecord(ObjectId objectId, out Transaction transaction)
        {
            transaction = null;
            if (!objectId.IsValid || objectId.IsErased)
                return null;
            transaction = objectId.Database.TransactionManager.StartTransaction();
            BlockTableRecord record = null;
            try { record = transaction.GetObject(objectId, OpenMode.ForRead) as BlockTableRecord; }
            finally { if (record == null) { transaction.Dispose(); transaction = null; } }
            return record;
        }

        /// <summary>
        /// Same contract as OpenBlockTableRecord: a null reference always comes with a null
        /// transaction, and otherwise the caller must dispose the transaction.
        /// </summary>
        private static BlockReference OpenBlockReference(ObjectId objectId, out Transaction transaction)
        {
            transaction = null;
            if (!objectId.IsValid || objectId.IsErased)
                return null;
            transaction = objectId.Database.TransactionManager.StartTransaction();
            BlockReference reference = null;
            try { reference = transaction.GetObject(objectId, OpenMode.ForRead) as BlockReference; }
            finally { if (reference == null) { transaction.Dispose(); transaction = null; } }
            return reference;
        }

        private static void EnsureHooked(Database database)
        {
            // The exchange returns the old flag, so only the first caller on any thread
            // subscribes; the flag stays set even if subscribing throws.
            if (Interlocked.Exchange(ref _documentHooked, 1) == 0)
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed
                        += OnDocumentDestroyed;
                }
                catch { /* AutoCAD 关闭瞬间可能不可用 */ }
            }

            // The name is read now because a closing document reports only its file name; a failed
            // read stores a name OnDocumentDestroyed never matches, since it ignores empty names.
            string filename;
            try { filename = database.Filename; }
            catch { filename = string.Empty; }

            // TryAdd fails for a database already hooked, so its handlers are never attached
            // twice.
            if (!_hookedDatabases.TryAdd(database, filename))
                return;

            try
            {
                database.ObjectModified += OnDatabaseChanged;
                database.ObjectAppended += OnDatabaseChanged;
                database.ObjectErased += OnDatabaseErased;
            }
            catch
            {
                // Dropping the entry lets a later call try hooking again.
                _hookedDatabases.TryRemove(database, out _);
            }
        }

        /// <summary>
        /// Detaches every database handler and empties the caches, containment links and
        /// invalidation times; later conversions hook databases again as they meet them.
        /// </summary>
        public static void ShutdownAll()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed
                    -= OnDocumentDestroyed;
            }
            catch { /* ignore */ }

            foreach (var pair in _hookedDatabases)
            {
                try
                {
                    pair.Key.ObjectModified -= OnDatabaseChanged;
                    pair.Key.ObjectAppended -= OnDatabaseChanged;
                    pair.Key.ObjectErased -= OnDatabaseErased;
                }
                catch { /* ignore */ }
            }
            _hookedDatabases.Clear();
            _cache.Clear();
            _containment.Clear();
            _recentInvalidations.Clear();
        }

        /// <summary>
        /// Erase, modify and append events all lead to InvalidateDatabaseObject, except while the
        /// application is shutting down.
        /// </summary>
        private static void OnDatabaseErased(object sender, ObjectErasedEventArgs eventArgs)
        {
            if (ApplicationState.IsShuttingDown) return;
            InvalidateDatabaseObject(sender, eventArgs.DBObject);
        }

        private static void OnDatabaseChanged(object sender, ObjectEventArgs eventArgs)
        {
            if (ApplicationState.IsShuttingDown) return;
            InvalidateDatabaseObject(sender, eventArgs.DBObject);
        }

        /// <summary>
        /// Records that the child record's definition is referenced from the parent's; duplicate
        /// pairs are ignored, and links are removed only by ShutdownAll.
        /// </summary>
        private static void RegisterContainment(Database database, ObjectId childRecordId, ObjectId parentRecordId)
        {
            if (database == null || !childRecordId.IsValid || !parentRecordId.IsValid)
                return;
            try
            {
                var dbBucket = _containment.GetOrAdd(database, _ => new ConcurrentDictionary<ObjectId, ConcurrentDictionary<ObjectId, byte>>());
                var parents = dbBucket.GetOrAdd(childRecordId, _ => new ConcurrentDictionary<ObjectId, byte>());
                parents.TryAdd(parentRecordId, 0);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// True when the child is itself a candidate or any record reachable upward through
        /// recorded links is; only links seen during conversion count. Example: A holds B, B holds
        /// C, so C's parents are {B} and B's are {A}; for C and {A} the walk pops C, B, then A and
        /// returns true.
        /// </summary>
        public static bool IsDescendantOfAny(ObjectId childRecordId, IReadOnlyCollection<ObjectId> ancestorCandidates)
        {
            if (!childRecordId.IsValid || ancestorCandidates.Count == 0)
                return false;

            Database database;
            try { database = childRecordId.Database; }
            catch { return false; }
            if (database == null || !_containment.TryGetValue(database, out var dbBucket))
                return false;

            // The visited set keeps the walk from looping on cyclic links and from revisiting a
            // record reached by two paths.
            var visited = new HashSet<ObjectId>();
            var stack = new Stack<ObjectId>();
            stack.Push(childRecordId);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!visited.Add(node))
                    continue;
                if (ancestorCandidates.Contains(node))
                    return true;
                if (dbBucket.TryGetValue(node, out var parents))
                {
                    foreach (var parent in parents.Keys)
                        stack.Push(parent);
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the record and every recorded ancestor from the cache, since an ancestor's Rhino
        /// definition holds instance references to the changed one; each gets a fresh invalidation
        /// time.
        /// </summary>
        private static void InvalidateWithAncestors(Database database, ConcurrentDictionary<ObjectId, CacheEntry> bucket, ObjectId recordId)
        {
            // Without containment data for this database, only the record itself is removed.
            _containment.TryGetValue(database, out var dbBucket);

            var visited = new HashSet<ObjectId>();
            var stack = new Stack<ObjectId>();
            stack.Push(recordId);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!visited.Add(node))
                    continue;
                bucket.TryRemove(node, out _);
                _recentInvalidations[node] = DateTime.UtcNow;
                if (dbBucket != null && dbBucket.TryGetValue(node, out var parents))
                {
                    foreach (var parent in parents.Keys)
                        stack.Push(parent);
                }
            }
        }

        /// <summary>
        /// Each call first deletes entries older than its own window, so a short window also
        /// discards entries a later, longer query would have matched. Example with the default 15
        /// s: a record invalidated 10 s ago gives true, one invalidated 20 s ago is removed and
        /// gives false.
        /// </summary>
        public static bool WasRecentlyInvalidated(ObjectId recordId, double windowSeconds = 15)
        {
            if (!recordId.IsValid)
                return false;
            var cutoff = DateTime.UtcNow.AddSeconds(-windowSeconds);
            foreach (var pair in _recentInvalidations)
            {
                if (pair.Value < cutoff)
                    _recentInvalidations.TryRemove(pair.Key, out _);
            }
            return _recentInvalidations.TryGetValue(recordId, out var when) && when >= cutoff;
        }

        /// <summary>
        /// Acts only once the database has cached definitions. A changed block table record
        /// invalidates itself; a changed or appended entity invalidates the record owning it,
        /// layout records such as model space included.
        /// </summary>
        private static void InvalidateDatabaseObject(object sender, DBObject dbObject)
        {
            try
            {
                if (!(sender is Database database) || !_cache.TryGetValue(database, out var bucket) || bucket.IsEmpty)
                    return;

                if (dbObject is BlockTableRecord)
                {
                    InvalidateWithAncestors(database, bucket, dbObject.ObjectId);
                    return;
                }

                if (dbObject is Entity entity && entity.OwnerId is ObjectId owner && owner.IsValid && owner.ObjectClass == RXObject.GetClass(typeof(BlockTableRecord)))
                    InvalidateWithAncestors(database, bucket, owner);
            }
            catch
            {
                // 数据库关闭期间访问 OwnerId/ObjectClass 可能失败，忽略。
            }
        }

        /// <summary>
        /// Finds the hooked database by the file name saved at hooking, compared without case, then
        /// detaches its handlers and drops its cache; its containment links and invalidation times
        /// remain.
        /// </summary>
        private static void OnDocumentDestroyed(object sender, DocumentDestroyedEventArgs eventArgs)
        {
            if (ApplicationState.IsShuttingDown) return;

            try
            {
                if (string.IsNullOrEmpty(eventArgs.FileName))
                    return;

                var pair = _hookedDatabases.FirstOrDefault(p => string.Equals(p.Value, eventArgs.FileName, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault yields a default pair with a null key when no saved name matches.
                var database = pair.Key;
                if (database == null)
                    return;

                // Only the call that actually removes the entry detaches the handlers.
                if (_hookedDatabases.TryRemove(database, out _))
                {
                    try
                    {
                        database.ObjectModified -= OnDatabaseChanged;
                        database.ObjectAppended -= OnDatabaseChanged;
                        database.ObjectErased -= OnDatabaseErased;
                    }
                    catch { /* ignore */ }
                }

                _cache.TryRemove(database, out _);
            }
            catch { /* ignore */ }
        }
    }
}
