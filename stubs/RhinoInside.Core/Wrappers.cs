// Stand-in for the Rhino.Inside.AutoCAD framework's AutoCAD wrappers (Rhino.Inside.AutoCAD.Interop): plain stand-in, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;

namespace Rhino.Inside.AutoCAD.Interop
{
    public abstract class AutocadWrapperBase<T>
    {
        protected AutocadWrapperBase(T autocadObject) { AutocadObject = autocadObject; }
        public T AutocadObject { get; }
        public override string ToString() => AutocadObject?.ToString() ?? "";
    }

    public abstract class AutocadWrapperDisposableBase<T> : AutocadWrapperBase<T>, IDisposable
    {
        protected AutocadWrapperDisposableBase(T autocadObject) : base(autocadObject) { }

        // Objects held by a database stay alive; only in-memory ones are disposed with the wrapper.
        public virtual void Dispose()
        {
            if (AutocadObject is DBObject o && !o.ObjectId.IsNull) return;
            (AutocadObject as IDisposable)?.Dispose();
        }
    }

    public class AutocadObjectIdWrapper : AutocadWrapperBase<ObjectId>, IObjectId
    {
        public static AutocadObjectIdWrapper DefaultId => new AutocadObjectIdWrapper(ObjectId.Null);
        public AutocadObjectIdWrapper(ObjectId id) : base(id) { }
        public long Value => AutocadObject.IsNull ? 0 : AutocadObject.Handle.Value;
        public bool IsValid => AutocadObject.IsValid;
        public bool IsErased => AutocadObject.IsErased;
        public override bool Equals(object obj) => obj is AutocadObjectIdWrapper o && o.AutocadObject.Equals(AutocadObject);
        public override int GetHashCode() => AutocadObject.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    public class AutocadDbObjectWrapper : AutocadWrapperDisposableBase<DBObject>, IDbObject
    {
        public AutocadDbObjectWrapper(DBObject dbObject) : base(dbObject) { }
        public IObjectId Id => new AutocadObjectIdWrapper(AutocadObject.ObjectId);
        public Type Type => AutocadObject.GetType();
        public bool IsValid => AutocadObject.ObjectId.IsValid && !AutocadObject.ObjectId.IsErased;

        // A database object is shared by the clone; an in-memory one is copied so each wrapper disposes its own.
        protected DBObject CloneTarget() => AutocadObject.ObjectId.IsNull ? (DBObject)AutocadObject.Clone() : AutocadObject;
        public virtual IDbObject ShallowClone() => new AutocadDbObjectWrapper(CloneTarget());
    }

    public class AutocadEntityWrapper : AutocadDbObjectWrapper, IEntity
    {
        public AutocadEntityWrapper(Entity entity) : base(entity) { }
        public string LayerName => ((Entity)AutocadObject).Layer;
        public override IDbObject ShallowClone() => new AutocadEntityWrapper((Entity)CloneTarget());
    }

    public class AutocadBlockTableRecordWrapper : AutocadDbObjectWrapper, IAutocadBlockTableRecord
    {
        public AutocadBlockTableRecordWrapper(BlockTableRecord record) : base(record) { }
        public string Name => ((BlockTableRecord)AutocadObject).Name;
        public override IDbObject ShallowClone() => new AutocadBlockTableRecordWrapper((BlockTableRecord)CloneTarget());
    }

    public class AutocadBlockReferenceWrapper : AutocadEntityWrapper, IAutocadBlockReference
    {
        public AutocadBlockReferenceWrapper(BlockReference reference) : base(reference) { }
        public override IDbObject ShallowClone() => new AutocadBlockReferenceWrapper((BlockReference)CloneTarget());
    }

    public class EntitySet : IEntitySet
    {
        readonly List<IEntity> _entities = new List<IEntity>();
        public void Add(IEntity entity) => _entities.Add(entity);
        public IEnumerator<IEntity> GetEnumerator() => _entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AutocadTransactionManagerWrapper : AutocadWrapperBase<TransactionManager>, IAutocadTransactionManager
    {
        public AutocadTransactionManagerWrapper(Database database) : base(database.TransactionManager) { Database = database; }
        public Database Database { get; }
        public IObjectId LayerTableId => new AutocadObjectIdWrapper(Database.LayerTableId);
        public IObjectId BlockTableId => new AutocadObjectIdWrapper(Database.BlockTableId);

        public IAutocadBlockTableRecord GetModelSpace(bool forWrite)
        {
            var table = (BlockTable)AutocadObject.GetObject(Database.BlockTableId, OpenMode.ForRead);
            var record = (BlockTableRecord)AutocadObject.GetObject(table[BlockTableRecord.ModelSpace], forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
            return new AutocadBlockTableRecordWrapper(record);
        }

        // Runs the task inside its own transaction and commits it; an exception aborts the transaction and propagates.
        // The stand-in runs on one thread, so lockDocument takes no lock.
        public T PerformTask<T>(Func<T> task, bool lockDocument = true)
        {
            using (var transaction = AutocadObject.StartTransaction())
            {
                var result = task();
                transaction.Commit();
                return result;
            }
        }
    }

    public class AutocadDocument : AutocadWrapperBase<Document>, IAutocadDocument
    {
        public AutocadDocument(Document document) : base(document) { }

        public IAutocadTransactionManager CreateTransactionManager() => new AutocadTransactionManagerWrapper(AutocadObject.Database);

        public IDbObject GetObjectByHandle(long handle)
        {
            var database = AutocadObject.Database;
            try
            {
                var id = database.GetObjectId(false, new Handle(handle), 0);
                if (!id.IsValid || id.IsErased) return null;
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var obj = transaction.GetObject(id, OpenMode.ForRead);
                    transaction.Commit();
                    return obj switch
                    {
                        BlockReference r => new AutocadBlockReferenceWrapper(r),
                        BlockTableRecord r => new AutocadBlockTableRecordWrapper(r),
                        Entity e => new AutocadEntityWrapper(e),
                        _ => new AutocadDbObjectWrapper(obj)
                    };
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }
    }
}
