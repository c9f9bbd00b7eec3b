/*
 * Abstract base for parameters whose values point at objects in an AutoCAD document. It decides
 * whether a document change should expire the parameter. It also hands itself, together with one
 * slot list owned by the instance, to AutocadReferenceLifecycle, both when references are
 * invalidated and when they are restored after a document is activated.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;

namespace GartaNex.Components
{
    /// <summary>
    /// AutoCAD 文档对象参数基类。
    /// </summary>
    public abstract class Param_AutocadDocumentObjectBase<TGoo> : GH_Param<TGoo>, IReferenceParam
        where TGoo : class, IGH_Goo
    {
        /// <summary>
        /// Lets other code in this assembly read the volatile data structure directly.
        /// </summary>
        internal IGH_Structure StoredData => m_data;
        /// <summary>
        /// Read through reflection on the runtime type. The result is null when the property is
        /// missing, when its value is not an IGH_Structure, or when reading it throws.
        /// </summary>
        internal IGH_Structure PersistentStoredData
        {
            get
            {
                try
                {
                    return GetType().GetProperty("PersistentData")?.GetValue(this) as IGH_Structure;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// One list per parameter instance. InvalidateAllReferences and
        /// RestoreReferencesAfterDocumentActivated pass this same list.
        /// </summary>
        private readonly List<AutocadReferenceLifecycle.Slot>
            _lifecycleSlots = new List<AutocadReferenceLifecycle.Slot>();

        protected Param_AutocadDocumentObjectBase(IGH_InstanceDescription tag) : base(tag) { }
        protected Param_AutocadDocumentObjectBase(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        protected Param_AutocadDocumentObjectBase(string name, string nickname, string description,
            string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory, access)
        { }

        /// <summary>
        /// 默认按普通 Goo 持有的 CAD ObjectId 进行失效判断。
        /// </summary>
        public virtual bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            // Null entries are skipped. Only items of the parameter's own goo type are checked.
            foreach (var goo in m_data.AllData(true).OfType<TGoo>())
            {
                try
                {
                    // Items that do not implement IGH_AutocadReference are ignored. If reading a
                    // reference or testing the change throws, that item counts as unaffected and
                    // the loop goes on.
                    if (goo is IGH_AutocadReference reference &&
                        change.DoesEffectObject(reference.Reference.ObjectId, includeModified))
                        return true;
                }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// 使所有引用失效。
        /// </summary>
        public virtual void InvalidateAllReferences()
        {
            AutocadReferenceLifecycle.Invalidate<TGoo>(this, _lifecycleSlots);
        }

        /// <summary>
        /// 文档激活后恢复引用。
        /// </summary>
        public virtual bool RestoreReferencesAfterDocumentActivated()
        {
            return AutocadReferenceLifecycle.Restore<TGoo>(this, _lifecycleSlots);
        }
    }
}
