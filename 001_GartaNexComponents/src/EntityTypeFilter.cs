/*
 * Matches AutoCAD objects of one kind in two ways: a selection filter that compares DXF group code
 * 0, the entity type name, with the given name, and a change test that checks each changed object
 * against the given CLR type. The constructor sets the two independently.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    public class EntityTypeFilter : IObjectFilter
    {
        private readonly string _dxfName;
        private readonly Type _clrType;

        public EntityTypeFilter(string dxfName, Type clrType)
        {
            _dxfName = dxfName;
            _clrType = clrType;
        }

        public IAutocadSelectionFilterWrapper GetSelectionFilter()
        {
            return new AutocadSelectionFilterWrapper(new Autodesk.AutoCAD.EditorInput.SelectionFilter(
                new[] { new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, _dxfName) }));
        }

        public bool IsAffectedByChange(IAutocadDocumentChange change)
        {
            foreach (var obj in change)
            {
                var dbObj = InteropConverter.UnwrapObject(obj);
                // Stops at the first match and skips objects that unwrap to null, so an empty
                // change gives false.
                if (dbObj != null && _clrType.IsInstanceOfType(dbObj))
                    return true;
            }
            return false;
        }
    }
}
