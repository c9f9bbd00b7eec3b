/*
 * Merges bake parameters from a settings object with separately supplied port values, letting the
 * settings object win field by field and reporting discarded port values through one callback
 * message. It also adds a layer, coloured ByLayer, to the wrapped transaction's layer table when
 * no layer of that name exists. The two methods share no state.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    /// <summary>
    /// 烘焙设置合并 + 图层处理的静态辅助类。
    /// </summary>
    public static class BakeSettingsMerger
    {
        /// <summary>
        /// 合并组件设置与端口输入的烘焙参数。
        /// 设置组件的高级参数设置了某字段时以设置组件为准（端口提供的会被忽略），
        /// 未设置的字段才采用端口提供的值；两者都未提供时为 null。
        /// 若端口提供的值被忽略，会通过 conflictWarning 回调报警。
        /// </summary>
        public static IBakeSettings Merge(
            IBakeSettings      settingsPort,
            string             layerName,
            IAutocadLinetypeTableRecord lineType,
            IAutocadColor      color,
            Action<string>     conflictWarning)
        {
            // Conflicts are collected first so that the callback fires at most once, with every
            // message joined into a single string.
            var warnings = new List<string>();

            string finalLayer;
            // Whitespace-only names count as absent, so settings "  " with port "A" yields "A". A
            // warning is raised only when both names are present and differ ignoring case.
            if (!string.IsNullOrWhiteSpace(settingsPort?.LayerName))
            {
                finalLayer = settingsPort.LayerName;
                if (!string.IsNullOrWhiteSpace(layerName) &&
                    !string.Equals(settingsPort.LayerName, layerName, StringComparison.OrdinalIgnoreCase))
                    warnings.Add($"图层：设置组件“{settingsPort.LayerName}”优先，端口“{layerName}”被忽略");
            }
            else finalLayer = string.IsNullOrWhiteSpace(layerName) ? null : layerName;

            var finalType = settingsPort?.LineType ?? lineType;
            // A line type conflict is judged by the records' Id values, not by object reference.
            if (settingsPort?.LineType != null && lineType != null &&
                settingsPort.LineType.Id.Value != lineType.Id.Value)
                warnings.Add("线型：设置组件优先，端口输入被忽略");

            var finalColor = settingsPort?.Color ?? color;
            // Colours are compared as the unwrapped AutoCAD values through Equals.
            if (settingsPort?.Color != null && color != null &&
                !InteropConverter.Unwrap(settingsPort.Color).Equals(InteropConverter.Unwrap(color)))
                warnings.Add("颜色：设置组件优先，端口输入被忽略");

            // The callback is called only when a conflict exists, so it may go unused for
            // conflict-free input.
            if (warnings.Count > 0) conflictWarning(string.Join("；", warnings));

            return new BakeSettings(finalLayer, finalType, finalColor);
        }

        /// <summary>
        /// 确保当前事务管理器中存在指定名称的图层；
        /// 若不存在则创建（颜色取 ByLayer）。
        /// </summary>
        public static void EnsureLayer(IAutocadTransactionManager transactionManagerWrapper, string layerName)
        {
            var tm      = InteropConverter.Unwrap(transactionManagerWrapper);
            var layerTable = (LayerTable)tm.GetObject(InteropConverter.Unwrap(transactionManagerWrapper.LayerTableId), OpenMode.ForRead);
            // When the name already exists, the method returns and leaves the table opened for
            // read only.
            if (layerTable.Has(layerName)) return;

            var layerTableRecord = new LayerTableRecord { Name = layerName };
            layerTableRecord.Color = InteropConverter.Unwrap(AutocadColorWrapper.CreateByLayer());
            // The table was opened ForRead, so it must be upgraded before Add. The new record is
            // then registered with the transaction so that it is committed along with it.
            layerTable.UpgradeOpen();
            layerTable.Add(layerTableRecord);
            tm.AddNewlyCreatedDBObject(layerTableRecord, true);
        }
    }
}
