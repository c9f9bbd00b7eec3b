/*
 * Reads AutoCAD model-space entities whose layer name matches any of the given patterns, keeping
 * only the entity types switched on with the canvas toggle buttons. SolveInstance takes the
 * document from the input or falls back to the active one, then builds one matcher per non-blank
 * name using the current match mode. Inside a transaction it first collects the matching layer
 * names, then walks model space, sorts each entity into a type slot, and wraps the kept ones. The
 * type flags and match mode are shared by the buttons, the context menu, solving and persistence,
 * and every change to them expires the solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    /// <summary>
    /// 按图层名称批量读取 AutoCAD 模型空间中的物件
    /// </summary>
    [ComponentVersion("1.3.1")]
    public class GetAutocadObjectsByLayerComponent : RhinoInsideAutocad_ComponentBase, IReferenceComponent, IStaleDataComponent
    {
        #region Constants

        /// <summary>
        /// Button indices: 0 is the "all" button, and types 1..7 map to _typeSelected slot index-1,
        /// so TypeHatch (6) uses slot 5.
        /// </summary>
        private const int TypeAll = 0;
        private const int TypePoint = 1;
        private const int TypeCurve = 2;
        private const int TypeText = 3;
        private const int TypeBlock = 4;
        private const int TypeDimension = 5;
        private const int TypeHatch = 6;
        private const int TypeOther = 7;
        /// <summary>
        /// Sizes both _typeSelected and the per-solve counts array; TypeAll is not counted because
        /// it has no slot of its own.
        /// </summary>
        private const int ConcreteTypeCount = 7;

        private const string MatchModeKey = "NameMatchMode";
        /// <summary>
        /// Joined with the slot index to form the keys TypeSelected0 through TypeSelected6.
        /// </summary>
        private const string TypeSelectedKeyPrefix = "TypeSelected";

        #endregion

        #region Fields

        /// <summary>
        /// Slot order matches ClassifyEntity and the counts in the summary remark; the constructor
        /// sets every slot to true.
        /// </summary>
        private readonly bool[] _typeSelected = new bool[ConcreteTypeCount];

        private readonly GooConverter _gooConverter;

        /// <summary>
        /// Changed only through SetMatchMode or Read; matchers are rebuilt from it on every solve.
        /// </summary>
        private NameMatchMode _matchMode = NameMatchMode.Wildcard;

        private readonly StaleDataTracker _staleTracker;

        public IStaleDataTracker StaleTracker => _staleTracker;

        #endregion

        #region Overrides


        public override Guid ComponentGuid => new Guid("3E8B7A1C-9F2D-4C5E-B6A3-8D1F7E2C4B59");

        protected override Bitmap Icon => ComponentIcons.Get(nameof(GetAutocadObjectsByLayerComponent));

        #endregion

        #region 构造函数

        public GetAutocadObjectsByLayerComponent()
          : base("读取图层物件", "AC-ObjsByLayer",
              "按图层名称读取模型空间中的 AutoCAD 物件，支持通配符与类型筛选",
              "野猪CAD", "图层")
        {
            _gooConverter = new GooConverter();

            for (int i = 0; i < _typeSelected.Length; i++)
            {
                _typeSelected[i] = true;
            }

            // The predicate marks wrapped objects that are Entity instances as the data this
            // tracker cares about.
            _staleTracker = new StaleDataTracker(this, o => o.UnwrapObject() is Entity, false);
        }

        #endregion

        #region UI

        public override void CreateAttributes()
        {
            // The button group reads its pressed state from IsTypePressed and sends clicks to
            // OnToggleType, so the toggle state lives only in _typeSelected.
            m_attributes = new ToggleButtonGroupComponentAttributes(this,
                new CanvasToggleButtonGroup(TypeLabels, IsTypePressed, OnToggleType, 2, 0.8f));
        }

        #endregion

        #region 输入输出注册

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_AutocadDocument(GH_ParamAccess.item), "文档", "Doc", "AutoCAD 文档。不提供时使用活动文档", GH_ParamAccess.item);
            // Optional so that SolveInstance can fall back to the active AutoCAD document when
            // this input is empty.
            pManager[0].Optional = true;
            // List access: each name becomes its own matcher, and a layer is kept if any one of
            // them matches.
            pManager.AddTextParameter("图层", "N", "AutoCAD 图层名称，支持同时读取多个图层；匹配方法见组件右键菜单（默认通配符 * ?）", GH_ParamAccess.list);
        }

        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("物件", "O", "读取到的 AutoCAD 物件", GH_ParamAccess.list);
        }

        #endregion

        #region Lifecycle

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The tracker is told a solve is starting before SolveInstance runs.
            _staleTracker.OnSolveBeginning();
        }

        #endregion

        #region 主体逻辑

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            AutocadDocument document = null;
            DA.GetData(0, ref document);
            // Only an AutocadDocument instance is accepted; an active document of another type
            // casts to null and ends in the error below.
            if (document == null)
            {
                IAutocadDocument activeDocument = RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument;
                if (activeDocument != null)
                {
                    document = activeDocument as AutocadDocument;
                }

                if (document == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有可用的 AutoCAD 活动文档");
                    return;
                }
            }

            var layerNames = new List<string>();
            DA.GetDataList(1, layerNames);

            // Blank and whitespace-only names are dropped; if none are left, the output is set to
            // an empty list.
            layerNames = layerNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            if (layerNames.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "请提供至少一个图层名称");
                DA.SetDataList("物件", new List<IGH_Goo>());
                return;
            }

            // When every type is switched off, no transaction is opened and the output is empty.
            if (!_typeSelected.Any(selected => selected))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "未选择任何物件类型，请在组件按钮上选择要读取的类型");
                DA.SetDataList("物件", new List<IGH_Goo>());
                return;
            }

            var matchers = new List<Func<string, bool>>();
            foreach (string name in layerNames)
            {
                // In Regex mode an invalid pattern yields null, with a warning, and is skipped; if
                // all patterns fail, the output is empty.
                var matcher = CreateMatcher(name);
                if (matcher != null) matchers.Add(matcher);
            }
            if (matchers.Count == 0) { DA.SetDataList("物件", new List<IGH_Goo>()); return; }

            var transactionManager = document.CreateTransactionManager();
            // CollectObjects runs through the transaction manager and returns the wrapped objects,
            // the sorted matched layer names and the per-slot counts.
            var (goos, layers, counts) = transactionManager.PerformTask(CollectObjects, false);

            // counts[0]..counts[6] follow the ClassifyEntity slots: point, curve, text, block,
            // dimension, hatch, other.
            if (layers.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "没有匹配到任何图层");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"匹配图层 {layers.Count} 个（{string.Join("、", layers)}）；" +
                    $"读到 点{counts[0]} 曲线{counts[1]} 文本{counts[2]} " +
                    $"图块{counts[3]} 标注{counts[4]} 填充{counts[5]} 其他{counts[6]}");

            DA.SetDataList("物件", goos);

            (List<IGH_Goo> Goos, List<string> Layers, int[] Counts) CollectObjects()
            {
                var transaction = transactionManager.Unwrap();
                // Case-insensitive, so layer names that differ only in case collapse into one
                // entry, and entity.Layer is looked up the same way below.
                var matchedLayers = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                var layerTable = (LayerTable)transaction.GetObject(transactionManager.LayerTableId.Unwrap(), OpenMode.ForRead);
                // The first pass tests the patterns once per layer, so the model-space loop only
                // needs a set lookup per entity.
                foreach (ObjectId layerId in layerTable)
                {
                    var record = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
                    if (matchers.Any(match => match(record.Name)))
                    {
                        matchedLayers.Add(record.Name);
                    }
                }

                var result = new List<IGH_Goo>();
                var typeCounts = new int[ConcreteTypeCount];
                // Sorted only for the summary remark.
                var sortedLayers = matchedLayers.OrderBy(n => n).ToList();
                // With no matching layer, model space is not walked at all.
                if (matchedLayers.Count == 0) return (result, sortedLayers, typeCounts);

                var modelSpace = transactionManager.GetModelSpace(false).Unwrap();
                if (modelSpace == null) return (result, sortedLayers, typeCounts);

                foreach (ObjectId objectId in modelSpace)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                    // Objects that are not entities, or that sit on an unmatched layer, are
                    // skipped.
                    if (entity == null || !matchedLayers.Contains(entity.Layer)) continue;
                    int typeIndex = ClassifyEntity(entity);
                    // typeIndex is a slot from 0 to 6, so it indexes _typeSelected directly
                    // without the -1 shift used for buttons.
                    if (!_typeSelected[typeIndex]) continue;
                    var goo = _gooConverter.CreateGoo(new AutocadDbObjectWrapper(entity));
                    // A conversion that returns null is neither output nor counted, so the counts
                    // agree with the output list.
                    if (goo != null) { result.Add(goo); typeCounts[typeIndex]++; }
                }

                return (result, sortedLayers, typeCounts);
            }
        }

        #endregion

        #region Stale

        /// <summary>
        /// Returns true when any reference input needs expiring, or when the change holds any layer
        /// record or any entity, whatever layer that entity is on.
        /// </summary>
        public bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            foreach (IReferenceParam param in Params.Input.OfType<IReferenceParam>())
            {
                if (param.NeedsToBeExpired(change, false))
                {
                    return true;
                }
            }

            foreach (IDbObject obj in change)
            {
                DBObject unwrapped = obj.UnwrapObject();

                if (unwrapped is LayerTableRecord)
                {
                    return true;
                }

                if (unwrapped is Entity)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region 菜单

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // A disabled item that acts as a heading for the match-mode choices.
            GH_DocumentObject.Menu_AppendItem(menu, "匹配方法").Enabled = false;
            AppendMatchModeItem(menu, "通配符", NameMatchMode.Wildcard,
                "* 匹配多个字符，? 匹配单个字符");
            AppendMatchModeItem(menu, "精确匹配", NameMatchMode.Exact, null);
            AppendMatchModeItem(menu, "包含", NameMatchMode.Contains, null);
            AppendMatchModeItem(menu, "正则表达式", NameMatchMode.Regex, null);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            _staleTracker.AppendMenuItems(menu);
        }

        private void AppendMatchModeItem(ToolStripDropDown menu, string text, NameMatchMode mode, string tooltip)
        {
            var item = GH_DocumentObject.Menu_AppendItem(
                menu, text, (s, args) => SetMatchMode(mode), true, _matchMode == mode);

            if (tooltip != null)
            {
                item.ToolTipText = tooltip;
            }
        }

        private void SetMatchMode(NameMatchMode mode)
        {
            // Choosing the mode already in use does not trigger a re-solve.
            if (_matchMode == mode)
            {
                return;
            }

            _matchMode = mode;
            ExpireSolution(true);
        }

        #endregion

        #region Toggle Buttons

        private static readonly string[] TypeLabels = new[]
        {
            "全部", "点", "曲线", "文本", "图块", "标注", "填充", "其他"
        };

        /// <summary>
        /// "All" shows as pressed only when all seven slots are true; with one slot off, it shows
        /// as released.
        /// </summary>
        private bool IsTypePressed(int index)
        {
            if (index != TypeAll)
            {
                return _typeSelected[index - 1];
            }

            return _typeSelected.All(selected => selected);
        }

        private void OnToggleType(int index)
        {
            if (index != TypeAll)
            {
                _typeSelected[index - 1] = !_typeSelected[index - 1];
            }
            else
            {
                // If all are on, the "All" click turns every slot off; otherwise it turns every
                // slot on. For example, with three slots off, one click turns all seven on.
                bool allSelected = _typeSelected.All(selected => selected);
                for (int i = 0; i < _typeSelected.Length; i++)
                {
                    _typeSelected[i] = !allSelected;
                }
            }

            // Expiring re-runs SolveInstance so the output follows the new filter.
            ExpireSolution(true);
        }

        /// <summary>
        /// 将 AutoCAD 实体归类为 7 种具体类型中的一种
        /// </summary>
        private static int ClassifyEntity(Entity entity)
        {
            // The first matching test decides the slot; any entity that matches none of these
            // tests falls into the "other" slot, 6.
            if (entity is DBPoint) return TypePoint - 1;
            if (entity is Curve) return TypeCurve - 1;
            if (entity is DBText || entity is MText) return TypeText - 1;
            if (entity is BlockReference) return TypeBlock - 1;
            if (entity is Dimension) return TypeDimension - 1;
            if (entity is Hatch) return TypeHatch - 1;
            return TypeOther - 1;
        }

        #endregion

        #region 名称匹配

        /// <summary>
        /// 根据当前匹配模式创建名称匹配函数
        /// </summary>
        private Func<string, bool> CreateMatcher(string pattern)
        {
            switch (_matchMode)
            {
                case NameMatchMode.Exact:
                    // Whole-name match, ignoring case.
                    return name => string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);

                case NameMatchMode.Contains:
                    // Substring match, ignoring case.
                    return name => name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;

                case NameMatchMode.Regex:
                    try
                    {
                        // The regex is not anchored, so it matches anywhere in the name unless the
                        // pattern itself uses ^ and $.
                        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
                        return name => regex.IsMatch(name);
                    }
                    catch (ArgumentException)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "无效的正则表达式：" + pattern);
                        return null;
                    }

                default:
                    // Every regex metacharacter is escaped first, then the escaped * and ? become
                    // .* and . again. For example, "WALL?" becomes "^WALL.$", which matches WALL1
                    // but not WALL12.
                    string wildcardPattern = Regex.Escape(pattern)
                        .Replace("\\*", ".*").Replace("\\?", ".");
                    var wildcardRegex = new Regex("^" + wildcardPattern + "$", RegexOptions.IgnoreCase);
                    return name => wildcardRegex.IsMatch(name);
            }
        }

        #endregion

        #region Persistence

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader))
            {
                return false;
            }

            // The tracker restores its own keys first, in the same order Write stores them.
            _staleTracker.Read(reader);

            int matchMode = 0;
            // A missing key or an integer that is not a NameMatchMode value leaves the current
            // mode unchanged.
            if (reader.TryGetInt32(MatchModeKey, ref matchMode)
                && Enum.IsDefined(typeof(NameMatchMode), matchMode))
            {
                _matchMode = (NameMatchMode)matchMode;
            }

            for (int i = 0; i < _typeSelected.Length; i++)
            {
                // A missing key leaves the slot as it was, which is true straight after
                // construction.
                bool selected = true;
                if (reader.TryGetBoolean(TypeSelectedKeyPrefix + i.ToString(), ref selected))
                {
                    _typeSelected[i] = selected;
                }
            }

            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer))
            {
                return false;
            }

            _staleTracker.Write(writer);

            // The mode is stored as its integer value, so the enum's member order determines how
            // saved files are read back.
            writer.SetInt32(MatchModeKey, (int)_matchMode);
            for (int i = 0; i < _typeSelected.Length; i++)
            {
                writer.SetBoolean(TypeSelectedKeyPrefix + i.ToString(), _typeSelected[i]);
            }

            return true;
        }

        #endregion
        #region Nested Types

        /// <summary>
        /// Persisted as the integers 0 to 3, where Wildcard, value 0, is also the field default.
        /// </summary>
        private enum NameMatchMode
        {
            Wildcard,
            Exact,
            Contains,
            Regex,
        }

        #endregion

    }
}
