/*
 * Provides a hidden Grasshopper parameter that holds wrappers of AutoCAD MText entities picked by
 * handle, and keeps them current when the drawing changes. ScheduleRead blanks an output slot,
 * then queues a database query. The query's AutoCAD Idle handler re-reads the entity and, on the
 * canvas UI thread, refills the parameter and records the handle in a static map of slot
 * positions. CollectVolatileData checks that map: with no entry it clears any blanked slot and
 * defers to the base, and with an entry it checks the stored wrappers and rebuilds them from the
 * working database when any is stale. Read and DocumentContextChanged restore a saved handle when
 * a file loads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo.Actions;
using Rhino;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Properties;

using TextEntity = Autodesk.AutoCAD.DatabaseServices.MText;

using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using TextHorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode;
using TextVerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Handle = Autodesk.AutoCAD.DatabaseServices.Handle;
using HostApplicationServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;
using static System.Convert;

namespace GartaNex.Components
{
  /// <summary>
  /// Binds the generic AutoCAD object parameter to the wrapper type and MText; handleHex, m_data,
  /// IsManualSelection and ScheduleQuery come from the base class.
  /// </summary>
  public class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, TextEntity>
  {
    public Param_AutocadText() :
      base("Drawing Text", "Text", "Represents a drawing text object in Rhino scene.", "Params", "Geometry")
    {
    }

    public override Guid ComponentGuid { get; } = new Guid("C1D2E3F4-5678-90AB-CDEF-1234567800B3");

    protected override Bitmap Icon => null;

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override string HtmlHelp_Source() => "";
    /// <summary>
    /// Returns the TextValue of a GH_AutocadText input, and null for anything else, including null.
    /// </summary>
    protected override GH_AutocadText PreferredCast(object data)
    {
      return data is GH_AutocadText text ? text.TextValue : null;
    }

    /// <summary>
    /// Writes the base state first and stops with false if that fails; the TextSource string is the
    /// only value this override adds.
    /// </summary>
    public override bool Write(GH_IWriter writer)
    {
      if (!base.Write(writer))
        return false;

      try
      {
        writer.SetString("TextSource", "AutoCAD Text Entity (DBText or MText)");
      }
      catch
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Handle text read from the file in Read, held until the document finishes loading.
    /// </summary>
    private string savedHandle;

    /// <summary>
    /// Looks for the handle tracker chunk after the base read; a missing chunk leaves savedHandle
    /// unchanged and still returns true, while an exception while reading it returns false.
    /// </summary>
    public override bool Read(GH_IReader reader)
    {
      if (!base.Read(reader))
        return false;

      try
      {
        global::GH_IO.Serialization.GH_IReader hstChunk = reader.FindChunk("GH_Autocad_HandleStorageTracker");
        if (hstChunk != null)
        {
          savedHandle = hstChunk.GetString("Handle");
        }
      }
      catch
      {
        return false;
      }
      return true;
    }

    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
      if (context == GH_DocumentContext.Loaded)
      {
        // Copies the saved handle only when no handle is set yet, so a handle already chosen is
        // kept; the selection is marked manual before the base handler runs.
        if (!string.IsNullOrEmpty(savedHandle) && string.IsNullOrEmpty(this.handleHex))
        {
          this.handleHex = savedHandle;
          this.IsManualSelection = true;
        }
      }
      base.DocumentContextChanged(document, context);
    }

    protected override void Setup(GH_SetupParamUI setup)
    {
      base.Setup(setup);

      setup.Prompt1 = "Pick a text object...";
    }

    /// <summary>
    /// Yields one wrapper for a non-null entity and nothing for null, so a missing entity adds no
    /// item.
    /// </summary>
    protected override IEnumerable<GH_AutocadText> Conduct(TextEntity textEntity)
    {
      if (textEntity != null)
        yield return GH_AutocadText.CreateFromTextEntity(textEntity);
    }

    /// <summary>
    /// Handle queued by ScheduleRead; zero means no read is waiting, which CollectVolatileData
    /// requires before it checks stored data.
    /// </summary>
    private Handle pendingHandle = new Handle(0);
    /// <summary>
    /// Tree position blanked by PushGhostFormula; a null ghostPath or a ghostIndex of -1 means no
    /// slot is blanked.
    /// </summary>
    private Grasshopper.Kernel.Data.GH_Path ghostPath;
    private int ghostIndex = -1;

    public override void CollectVolatileData()
    {
      var currentDoc = OnPingDocument();

      // An entry in the shared map means a blanking or an Idle refresh has registered this handle;
      // without one, the base collection is used.
      bool cachePresent = false;
      lock (_nullSlotHandles)
      {
        cachePresent = this.handleHex != null && _nullSlotHandles.ContainsKey(this.handleHex);
      }

      if (!cachePresent)
      {
        bool ghostCleared = false;
        if (this.ghostPath != null && this.ghostIndex >= 0)
        {
          ghostCleared = true;
          // EnsurePath creates the branch if it is missing, and the index check keeps a short list
          // from throwing.
          var liveList = this.m_data?.EnsurePath(ghostPath);
          if (liveList != null && this.ghostIndex < liveList.Count)
          {
            liveList[ghostIndex] = null;
          }
          this.ghostPath = null;
          this.ghostIndex = -1;
        }

        // Resets the pending read so that the next collection with a map entry can validate stored
        // data.
        pendingHandle = new Handle(0);

        // Only a cleared slot needs to reach downstream; the plain path expires nothing, or every
        // collection would start the next solution.
        if (currentDoc != null && ghostCleared)
        {
          if (currentDoc.SolutionState != GH_ProcessStep.Process)
          {
            currentDoc.NewSolution(false);
          }
          currentDoc.ExpireSolution();
          currentDoc.ExpirePreview(true);
        }

        base.CollectVolatileData();
        return;
      }

      // Validation runs only when no read is pending and data exists. The set is flagged stale at
      // the first null wrapper, closed document, null handle, erased entity or unresolvable
      // handle. An exception while checking one item is ignored and the scan moves on.
      if (pendingHandle == new Handle(0) && !m_data.IsEmpty)
      {
        bool hasBaked = false;
        foreach (GH_AutocadText pair in m_data.AllData(false))
        {
          if (pair == null || pair.Document == null || pair.Document.IsDisposed || pair.TransactedHandle.IsNull)
          {
            hasBaked = true;
            break;
          }
          try
          {
            var entityText = pair.Value as TextEntity;
            if (entityText != null && entityText.IsErased)
            {
              hasBaked = true;
              break;
            }
            else if (pair.Document.TryGetObjectId(pair.TransactedHandle, out Autodesk.AutoCAD.DatabaseServices.ObjectId id))
            {
              if (id.IsNull || id.IsErased)
              {
                hasBaked = true;
                break;
              }
            }
            else
            {
              hasBaked = true;
              break;
            }
          }
          catch
          {
          }
        }

        if (hasBaked)
        {
          // Stale data is dropped before the re-read, so a failed lookup below leaves the
          // parameter empty for the base collection.
          m_data.Clear();

          try
          {
            // handleHex is parsed as hexadecimal; for example, "1F" gives handle 31. A null or
            // malformed string throws and falls through to the base collection.
            Handle freshHandle = new Handle(ToInt64(handleHex, 16));
            var db = HostApplicationServices.WorkingDatabase;

            if (db.TryGetObjectId(freshHandle, out var objectId) && !objectId.IsErased)
            {
              using (var tr = db.TransactionManager.StartTransaction())
              {
                try
                {
                  var textEntity = tr.GetObject(objectId, OpenMode.ForRead) as TextEntity;
                  if (textEntity != null)
                  {
                    var freshText = GH_AutocadText.CreateFromTextEntityWithReference(textEntity);
                    m_data.Append(freshText);
                  }
                  tr.Commit();
                }
                catch
                {
                  try { tr.Abort(); } catch { }
                }
              }
              // Returning here skips the base collection so that it does not overwrite the rebuilt
              // data; this happens even when the object is not MText and nothing was appended.
              return;
            }
          }
          catch
          {
          }
        }
      }

      base.CollectVolatileData();
    }
    /// <summary>
    /// Shared by every instance of this parameter and keyed by handle text, so two parameters
    /// tracking the same handle share one entry; every access locks on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, (Grasshopper.Kernel.Data.GH_Path path, int index)> _nullSlotHandles
      = new Dictionary<string, (Grasshopper.Kernel.Data.GH_Path path, int index)>();

    /// <summary>
    /// Blanks the slot at ghostPath and ghostIndex in both persistent and volatile data, then
    /// expires the solution; callers must set those fields first. Any exception is swallowed,
    /// including a null handleHex used as a dictionary key.
    /// </summary>
    private void PushGhostFormula()
    {
      try
      {
        var ghDoc = Instances.ActiveCanvas?.Document;
        // Calls NewSolution only while no solution is processing, as CollectVolatileData does.
        if (ghDoc != null && ghDoc.SolutionState != GH_ProcessStep.Process)
        {
          ghDoc.NewSolution(false);
        }

        var path = ghostPath;
        int index = ghostIndex;
        var outList = PersistentData.EnsurePath(path);

        // Registers the handle only when the persistent branch is empty or already null at the
        // index; for example, index 0 on an empty list registers but nulls nothing, because 0 < 0
        // fails.
        if (outList.Count == 0 || (index < outList.Count && outList[index] == null))
        {
          lock (_nullSlotHandles)
          {
            _nullSlotHandles[this.handleHex] = (ghostPath, ghostIndex);
          }
        }

        if (index < outList.Count)
        {
          outList[index] = null;
        }

        var liveList = m_data.EnsurePath(path);
        if (index < liveList.Count)
        {
          liveList[index] = null;
        }

        ExpireSolution(true);
        ExpirePreview(true);
      }
      catch
      {
      }
    }
    /// <summary>
    /// Records the handle and blanks slot {0} index 0 when the parameter reports volatile items but
    /// m_data holds none. It then queues a query that reads the entity and defers the refill to
    /// AutoCAD's Idle event.
    /// </summary>
    protected override void ScheduleRead(Handle handle)
    {
      pendingHandle = handle;

      if (!handle.IsNull && this.VolatileDataCount > 0 && this.m_data.IsEmpty)
      {
        ghostPath = new Grasshopper.Kernel.Data.GH_Path(0);
        ghostIndex = 0;
        PushGhostFormula();
      }

      try
      {
        ScheduleQuery((macro) =>
        {
          try
          {
            // An erased or unknown handle ends the query with nothing scheduled.
            var db = macro.Empower();
            if (db.TryGetObjectId(handle, out var objectId) && !objectId.IsErased)
            {
              using (var tr = db.TransactionManager.StartTransaction())
              {
                try
                {
                  var textEntity = tr.GetObject(objectId, OpenMode.ForRead) as TextEntity;
                  if (textEntity != null)
                  {
                    // Copies fields into locals because the Idle handler runs later, when these
                    // fields may have changed.
                    // Without a blanked slot the fresh entity goes to the first branch.
                    var hHex = this.handleHex;
                    var ghPath = ghostPath ?? new Grasshopper.Kernel.Data.GH_Path(0);
                    var ghIndex = ghostIndex;

                    // The handler removes itself on entry, so it runs once per read even if it
                    // throws.
                    EventHandler handler = null;
                    handler = (s, e) =>
                    {
                      Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                      try
                      {
                        GH_AutocadText fresh = null;

                        if (db != null && !db.IsDisposed)
                        {
                          try
                          {
                            // The entity is looked up again by the captured handle text rather
                            // than by the handle argument, since the earlier transaction has ended
                            // by the time Idle fires.
                            var freshHandle = new Handle(ToInt64(hHex, 16));
                            if (db.TryGetObjectId(freshHandle, out var freshId) && !freshId.IsErased)
                            {
                              using (var freshTr = db.TransactionManager.StartTransaction())
                              {
                                try
                                {
                                  var freshObject = freshTr.GetObject(freshId, OpenMode.ForRead);
                                  fresh = GH_AutocadText.CreateFromTextEntityWithReference(freshObject);
                                  freshTr.Commit();
                                }
                                catch
                                {
                                  try { freshTr.Abort(); } catch { }
                                }
                              }
                            }
                          }
                          catch
                          {
                          }
                        }

                        // A failed re-read leaves the parameter untouched.
                        if (fresh == null)
                          return;

                        Grasshopper.GUI.Canvas.GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
                        if (canvas != null)
                        {
                          // Grasshopper data is changed on the canvas UI thread; the map entry is
                          // written first so that the collection that follows takes the validation
                          // path.
                          canvas.BeginInvoke(new Action(() =>
                          {
                            lock (_nullSlotHandles)
                            {
                              _nullSlotHandles[hHex] = (ghPath, ghIndex);
                            }

                            m_data.Clear();
                            m_data.Append(fresh, ghPath);
                            ExpireOwner();
                            OnHandleSelected();

                            try
                            {
                              var localDoc = Instances.ActiveCanvas?.Document;
                              if (localDoc != null)
                              {
                                // Schedules a new solution 5 ms later rather than solving inside
                                // the invoked callback.
                                localDoc.ScheduleSolution(5, (doc) =>
                                {
                                  doc.NewSolution(false);
                                });
                              }
                            }
                            catch
                            {
                            }
                          }));
                        }
                      }
                      catch
                      {
                      }
                    };

                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
                  }
                  tr.Commit();
                }
                catch
                {
                  try { tr.Abort(); } catch { }
                }
              }
            }
          }
          catch
          {
          }
        });
      }
      catch (System.Exception ex)
      {
        // Only failures inside the native component, matched by exception type or by one of the
        // two listed messages, are logged and swallowed; any other exception propagates to the
        // caller.
        if (ex is System.Runtime.InteropServices.SEHException ||
          ex.Message == "External component has thrown an exception." ||
          ex.Message == "外部组件发生了一个异常。")
        {
          System.Diagnostics.Debug.WriteLine($"[Obdatec:WARN] AutoCAD transaction engine lifecycle skipped (TTACAD stream active): {ex.Message}");
        }
        else
        {
          throw;
        }
      }
    }
  }
}
