/*
 * Groups a list of AutoCAD Surface faces into one entity that has no real database id. The
 * constructor takes the layer name from the first face and keeps every given surface in its own
 * list. ShallowClone clones each face into a new proxy. Dispose disposes every face the proxy
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace Rhino.Inside.AutoCAD.Interop
{
    #region AutocadBrepProxy
    public class AutocadBrepProxy : IEntity
    {
        #region Inherited
        public IObjectId Id { get; }

        public Type Type { get; }

        public bool IsValid { get; }

        public string LayerName { get; }
        #endregion
        public List<Surface> Faces { get; }

        public AutocadBrepProxy(List<Surface> faces)
        {
            Faces = new List<Surface>();

            var face = faces.FirstOrDefault();
            // No database object backs the proxy, so it uses the shared default id, and IsValid
            // just mirrors that id's validity.
            Id = AutocadObjectIdWrapper.DefaultId;
            Type = typeof(AutocadBrepProxy);

            IsValid = Id.IsValid;
            // An empty list gives an empty LayerName; the layers of later faces are ignored.
            LayerName = face?.Layer ?? string.Empty;

            foreach (var surface in faces)
                Add(surface);
        }

        private void Add(Surface face)
        {
            Faces.Add(face);
        }

        public IDbObject ShallowClone()
        {
            var clonedFaces = new List<Surface>();

            foreach (var face in Faces)
            {
                clonedFaces.Add(face.Clone() as Surface);
            }

            return new AutocadBrepProxy(clonedFaces);
        }

        /// <summary>
        /// Faces holds the same Surface references the caller passed in, so disposing the proxy
        /// disposes the caller's surfaces too.
        /// </summary>
        public void Dispose()
        {
            foreach (var face in Faces)
                face.Dispose();
        }
    }
    #endregion
}
