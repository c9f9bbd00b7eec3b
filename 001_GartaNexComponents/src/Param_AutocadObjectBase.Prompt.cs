using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GartaNex.Components
{
    /// <summary>
    /// Param_AutocadObjectBase 的另一部分：拾取（设置一个/多个）与按句柄恢复。
    /// </summary>
    public abstract partial class Param_AutocadObjectBase<TGoo, TEntity>
    {
        /// <summary>
        /// 单选：按 CreateSelectionFilter 的过滤器在 CAD 中拾取一个图元并包装成 goo。
        /// 取消或拾取到不支持的图元时返回 cancel，value 保持不变。
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref TGoo value)
        {
            IEntity picked = new AutocadObjectPicker().PickObject(CreateSelectionFilter(), SingularPromptMessage);
            TGoo goo = picked == null ? null : ToGoo(picked);
            if (goo == null)
                return GH_GetterResult.cancel;

            value = goo;
            return GH_GetterResult.success;
        }

        /// <summary>
        /// 多选：拾取多个图元，跳过无法包装的，其余按拾取顺序输出。
        /// 取消或没有可用图元时返回 cancel，values 保持不变。
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref List<TGoo> values)
        {
            List<IEntity> picked = new AutocadObjectPicker().PickObjects(CreateSelectionFilter(), PluralPromptMessage);
            List<TGoo> goos = picked?.Select(ToGoo).Where(g => g != null).ToList();
            if (goos == null || goos.Count == 0)
                return GH_GetterResult.cancel;

            values = goos;
            return GH_GetterResult.success;
        }

        /// <summary>
        /// TEntity 类型的图元走 WrapEntity，其他类型交给派生类的 ConvertSupportObject（例如文字参数接受 DBText）。
        /// </summary>
        private TGoo ToGoo(IEntity entity)
        {
            if (InteropConverter.Unwrap(entity) is TEntity native)
                return WrapEntity(native);

            return ConvertSupportObject(entity, out TGoo supported) ? supported : null;
        }

        /// <summary>
        /// 按失效 goo 记录的句柄在活动文档中重新查找对象，找到且可包装时返回新的 goo。
        /// 对象仍处于删除状态或句柄无效时返回 false。
        /// </summary>
        private bool TryRestoreByHandle(TGoo goo, out TGoo restored)
        {
            restored = null;
            IAutocadDocument document = RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument;
            string serialized = goo?.Reference?.GetSerializedValue();
            // The serialized reference is the handle in hexadecimal, the same form GH_IO saves.
            if (document == null || !long.TryParse(serialized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle))
                return false;

            // GetObjectByHandle gives null for an erased object, so a slot comes back only once the erase is undone.
            if (!(document.GetObjectByHandle(handle) is IEntity current) || !current.IsValid)
                return false;

            restored = ToGoo(current);
            return restored != null;
        }

        /// <summary>
        /// 删除时由 InvalidateErasedGoos 置空的槽位原来的 goo（其句柄用于之后的恢复）；该槽位没有记录时为 null。
        /// </summary>
        protected TGoo GetInvalidatedGoo(Grasshopper.Kernel.Data.GH_Path path, int index)
        {
            return _invalidatedGoos.Where(item => item.path.Equals(path) && item.index == index).Select(item => item.goo).FirstOrDefault();
        }

        /// <summary>
        /// 空槽位按句柄恢复后调用。基类实现为空，派生类按需覆写（如回填自身的空槽缓存并请求重算）。
        /// </summary>
        protected virtual void OnNullSlotsRestored()
        {
        }
    }
}
