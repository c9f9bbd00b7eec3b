/*
 * Supplies a bitmap icon for each component class name, loading it once and keeping it for later
 * calls. Get first checks a shared cache, then tries a PNG file in an Icons folder near the
 * program directory, then a resource embedded in the assembly. The class name maps to a Chinese
 * file name for the file lookup only. If neither source yields an icon, a blank 24×24 bitmap is
 * cached and returned instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace GartaNex.Components
{
    public static class ComponentIcons
    {
        /// <summary>
        /// Keyed by class name, with the default case-sensitive string comparison. Every caller of
        /// Get receives the same Bitmap instance for a given name, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Guards Cache so that two threads missing on the same name do not both load and store an
        /// icon.
        /// </summary>
        private static readonly object Sync = new object();

        // =====================================================================
        // ClassName → 中文图标文件名（程序目录及其上级目录中的 Icons\ 子目录）
        // =====================================================================
        private static readonly Dictionary<string, string> ClassToChinese = new Dictionary<string, string>
        {
            // ---- GH 数据类型参数 ----
            ["Param_AutocadText"] = "CAD文字",
            ["Param_AutocadCurve"] = "CAD曲线",
            ["Param_AutocadDimension"] = "CAD标注",
            ["Param_AutocadPoint"] = "CAD点",
            ["Param_AutocadMesh"] = "CAD网格",
            ["Param_AutocadHatch"] = "CAD填充",
            ["Param_AutocadLeader"] = "CAD引线",
            ["Param_AutocadObject"] = "CAD实体",
            ["Param_AutocadLayer"] = "CAD图层信息",
            ["Param_AutocadBlockReference"] = "CAD块引例",
            ["Param_AutocadBlockTableRecord"] = "CAD块定义",
            ["Param_AutocadDictionary"] = "CAD字典信息",
            ["Param_AutocadDictionaryEntry"] = "CAD字典条目",
            ["Param_AutocadLayout"] = "CAD布局信息",
            ["Param_AutocadXRecord"] = "CAD扩展记录",
            ["Param_AutocadLineType"] = "CAD线型信息",
            ["Param_BakeSettings"] = "CAD烘培设置",

            // ---- ConvertFrom 转换组件 ----
            ["ConvertFromAutoCadTextComponent"] = "从CAD文字",
            ["ConvertFromAutoCadCurveComponent"] = "从CAD曲线",
            ["ConvertFromAutoCadDimensionComponent"] = "从CAD标注",
            ["ConvertFromAutoCadPointComponent"] = "从CAD点",
            ["ConvertFromAutoCadMeshComponent"] = "从CAD网格",
            ["ConvertFromAutoCadHatchComponent"] = "从CAD填充",
            ["ConvertFromAutoCadLeaderComponent"] = "从CAD引线",
            ["ConvertFromAutoCadSolidComponent"] = "从CAD实体",

            // ---- ConvertTo 转换组件 ----
            ["ConvertToAutoCadTextComponent"] = "到CAD文字",
            ["ConvertToAutoCadCurveComponent"] = "到CAD曲线",
            ["ConvertToAutoCadDimensionComponent"] = "到CAD标注",
            ["ConvertToAutoCadPointComponent"] = "到CAD点",
            ["ConvertToAutoCadMeshComponent"] = "到CAD网格",
            ["ConvertToAutoCadHatchComponent"] = "到CAD填充",
            ["ConvertToAutoCadLeaderComponent"] = "到CAD引线",
            ["ConvertToAutoCadSolidComponent"] = "到CAD实体",

            // ---- CAD 图层 / 布局 / 线型 创建与读取 ----
            ["CreateAutocadLayerComponent"] = "创建CAD图层",
            ["CreateAutocadLayoutComponent"] = "创建CAD布局",
            ["CreateAutocadLineTypeComponent"] = "创建CAD线型",
            ["GetAutocadLayersComponent"] = "获取CAD图层",
            ["GetAutocadLayerByNameComponent"] = "按名称获取CAD图层",
            ["GetAutocadObjectsByLayerComponent"] = "读取图层物件",
            ["AutocadLayerComponent"] = "读取图层信息",

            // ---- CAD 块引用 ----
            ["CreateAutocadBlockReferenceComponent"] = "创建CAD块引例",
            ["AutocadBlockReferenceComponent"] = "CAD块引例",
            ["GetAutocadBlockReferencesComponent"] = "获取CAD块引例",

            ["AutocadBlockTableRecordComponent"] = "CAD块定义",
            ["GetAutocadBlockTableRecordsComponent"] = "获取CAD块定义",
            ["GetAutocadBlockTableRecordByNameComponent"] = "按名称获取CAD块定义",

            // ---- CAD 布局 / 线型 ----
            ["GetAutocadLayoutsComponent"] = "获取CAD布局",
            ["GetAutocadLayoutByNameComponent"] = "按名称获取CAD布局",
            ["GetAutocadLineTypesComponent"] = "获取CAD线型",
            ["GetAutocadLineTypeByNameComponent"] = "按名称获取CAD线型",

            // ---- 字典条目（1 个组件）----
            ["GetAutocadDictionaryEntryComponent"] = "获取字典条目",

            ["SetAutocadLayerComponent"] = "设置CAD图层",
            ["SetAutocadLayoutComponent"] = "设置CAD布局",
            ["SetAutocadLineTypeComponent"] = "设置CAD线型",

            // ---- Bake 烘焙 ----
            ["AutocadBakeComponent"] = "烘培到CAD",
            ["TrackedBakeComponent"] = "跟踪烘培到CAD",
        };

        /// <summary>
        /// The lock also covers the file and resource loading. Concurrent first-time lookups
        /// therefore run one after another, while cache hits return at once. The result is never
        /// null, because LoadEmbedded returns a blank bitmap on every failure path, so even a
        /// fallback is cached and not retried.
        /// </summary>
        public static Bitmap Get(string className)
        {
            lock (Sync)
            {
                if (Cache.TryGetValue(className, out var cached))
                    return cached;

                // External files take priority, so a PNG dropped into an Icons folder overrides
                // the embedded icon with the same class.
                var bmp = LoadExternal(className) ?? LoadEmbedded(className);
                Cache[className] = bmp;
                return bmp;
            }
        }

        /// <summary>
        /// Returns null when no matching file exists or any step throws, which lets Get fall
        /// through to the embedded resource.
        /// </summary>
        private static Bitmap LoadExternal(string className)
        {
            try
            {
                // 优先用中文文件名，未登记的类名则直接用 className
                string fileBase = ClassToChinese.TryGetValue(className, out var chinese)
                    ? chinese : className;

                // The directories come nearest-first, so the first match wins. An Icons folder
                // beside the program shadows one in a parent directory.
                foreach (var dir in ExternalDirs())
                {
                    var path = Path.Combine(dir, fileBase + ".png");
                    if (File.Exists(path))
                    {
                        // The bytes are read into memory before the Bitmap is built, so GDI+ does
                        // not hold the file open or locked. The MemoryStream stays attached to the
                        // bitmap for its lifetime.
                        return new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Recomputed on each call, but this only happens on a cache miss.
        /// </summary>
        private static IEnumerable<string> ExternalDirs()
        {
            var results = new List<string>();
            try
            {
                // 程序目录及最多 4 级上级目录下的 Icons
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var d = new DirectoryInfo(baseDir);
                // The depth limit checks the base directory plus at most four parents. For a base
                // of X\Y\Z\bin, it checks bin\Icons, Z\Icons, Y\Icons, then X\Icons. The loop
                // stops early when Parent becomes null at the drive root.
                for (var depth = 0; d != null && depth < 5; depth++, d = d.Parent)
                {
                    var candidate = Path.Combine(d.FullName, "Icons");
                    // Only folders that exist are returned, and any failure leaves whatever was
                    // collected so far.
                    if (Directory.Exists(candidate))
                        results.Add(candidate);
                }
            }
            catch { }
            return results;
        }

        private static Bitmap LoadEmbedded(string className)
        {
            try
            {
                var asm = typeof(ComponentIcons).Assembly;
                // Embedded resources are looked up by class name, not by the Chinese name. A
                // resource file must be named after the class, for example
                // GartaNex.Components.Icons.AutocadBakeComponent.png.
                var resName = typeof(ComponentIcons).Namespace + ".Icons." + className + ".png";
                // The icon is copied out of the loaded image, so the cached bitmap no longer needs
                // the stream that is closed here.
                using (var stream = asm.GetManifestResourceStream(resName))
                {
                    // A missing resource gives an empty 24×24 bitmap rather than null, so the
                    // component still has an image to show.
                    if (stream == null) return new Bitmap(24, 24);
                    using (var loaded = new Bitmap(stream))
                        return new Bitmap(loaded);
                }
            }
            catch
            {
                // Any failure while reading or decoding the resource falls back to the same blank
                // 24×24 icon.
                return new Bitmap(24, 24);
            }
        }
    }
}
