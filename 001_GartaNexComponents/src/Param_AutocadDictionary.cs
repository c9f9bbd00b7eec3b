/*
 * Defines the Grasshopper parameter that carries AutoCAD dictionaries and decides when a document
 * change should expire it. Its expiry check reads each stored dictionary's own Id, not the
 * reference ObjectId that the shared base checks.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public class Param_AutocadDictionary : Param_AutocadDocumentObjectBase<GH_AutocadDictionary>
    {
        public override Guid ComponentGuid => new Guid("5FD6F405-FA9C-525E-8E02-C38EA50D1E4B");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => ComponentIcons.Get("Param_AutocadDictionary");

        public Param_AutocadDictionary(IGH_InstanceDescription tag) : base(tag) { }
        public Param_AutocadDictionary(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        public Param_AutocadDictionary(GH_ParamAccess access) : base("CAD字典", "Dict", "AutoCAD 中的字典", "野猪CAD", "参数", access) { }

        /// <summary>
        /// Returns true as soon as one stored dictionary is hit by the change, and false when
        /// nothing matches or no data is stored. Unlike the base version, exceptions thrown while
        /// reading Value.Id or calling DoesEffectObject are not caught, so they reach the caller.
        /// </summary>
        public override bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            // Passing true to AllData skips null entries, so empty branches and empty slots are
            // never checked.
            foreach (var goo in m_data.AllData(true).OfType<GH_AutocadDictionary>())
            {
                if (change.DoesEffectObject(goo.Value.Id, includeModified))
                    return true;
            }
            return false;
        }
    }
}
