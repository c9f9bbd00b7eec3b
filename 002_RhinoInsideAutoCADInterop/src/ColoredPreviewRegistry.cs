using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Rhino.Inside.AutoCAD.Interop
{
  /// <summary>
  /// Keeps track of the entities that are drawn as colored preview geometry.
  /// </summary>
  public static class ColoredPreviewRegistry
  {
    private static readonly object _lock = new object();

    /// <summary>
    /// This is a reference-identity set of entities shared by every thread, guarded by _lock.
    /// </summary>
    private static readonly HashSet<Entity> _entities = new HashSet<Entity>();

    public static void Register(Entity entity)
    {
      // Disposed entities are never added; Contains also drops entities that were disposed after
      // they were registered.
      if (entity == null || entity.IsDisposed)
      {
        return;
      }

      lock (_lock)
      {
        _entities.Add(entity);
      }
    }

    public static void Unregister(Entity entity)
    {
      if (entity == null)
      {
        return;
      }

      lock (_lock)
      {
        _entities.Remove(entity);
      }
    }

    /// <summary>
    /// Returns true if the entity is registered; disposed entities are dropped from the registry.
    /// </summary>
    public static bool Contains(Entity entity)
    {
      if (entity == null)
      {
        return false;
      }

      lock (_lock)
      {
        // The disposal check runs inside the lock so that removing a stale entity and answering
        // the query happen as one step.
        if (entity.IsDisposed)
        {
          _entities.Remove(entity);
          return false;
        }

        // The answer is false for entities that were never registered, and also after Unregister.
        return _entities.Contains(entity);
      }
    }
  }
}
