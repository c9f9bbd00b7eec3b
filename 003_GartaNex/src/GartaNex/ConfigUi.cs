/*
 * Builds and shows the WBCADCONFIG settings dialog, a modeless tabbed window kept as a single
 * static instance. Each tab object implements IGartaNexTab: the form calls CreateContent once to
 * get the page's control and calls OnTabShown each time that page becomes selected. The command
 * first calls GartaNexAuth.EnsureReady, then reuses or rebuilds the form from a fresh list of
 * tabs. The runtime tab shows the configured Rhino root folder, two launch buttons and an about
 * notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using GartaNex.Entry.Services;

namespace GartaNex
{
    /// <summary>
    /// WBCADCONFIG 入口与对话框编排。UI 基础设施（Form 宿主 / Tab 契约 / 共用控件）
    /// 见 ConfigBase.cs；账户页见 GartaNexAccountTab.cs。
    /// </summary>
    public static class GartaNexConfig
    {
        /// <summary>
        /// Holds the one dialog across command calls. It is only rebuilt when it has never been
        /// created or has been disposed, for example after the user closes the modeless window.
        /// </summary>
        private static GartaNexConfigForm _form;

        /// <summary>
        /// 命令入口：显示账户管理对话框。
        /// </summary>
        [CommandMethod("GARTANEX", "WBCADCONFIG", CommandFlags.Modal)]
        public static void Show()
        {
            // This runs outside the try block, so an exception from it reaches the command caller,
            // while failures while building or showing the form are swallowed.
            GartaNexAuth.EnsureReady();

            try
            {
                if (_form == null || _form.IsDisposed)
                {
                    _form = new GartaNexConfigForm(BuildTabs());
                }

                // Show is modeless, and Activate brings an already open window back to the front
                // when the command runs again.
                _form.Show();
                _form.Activate();
            }
            catch
            {
                // UI 打开失败属于非关键路径，静默返回。
            }
        }

        /// <summary>
        /// 配置对话框的 Tab 清单。新增页签只需：
        /// 1) 新建类实现 <see cref="IGartaNexTab"/>，2) 在此处追加一行。
        /// </summary>
        private static IList<IGartaNexTab> BuildTabs()
        {
            // List order sets tab order. New instances are made on each call, which matters
            // because GartaNexRuntimeTab returns itself as page content and cannot sit on two
            // forms.
            return new List<IGartaNexTab>
            {
                new GartaNexAccountTab(),
                new GartaNexToolsTab(),
                new GartaNexRuntimeTab(),
            };
        }
    }

    /// <summary>
    /// 野猪CAD 配置对话框（标签页宿主）。窗体本身只负责载入 Tab 与转发切换事件，
    /// 不含任何业务逻辑；新增页签无需修改本类。
    /// </summary>
    public sealed class GartaNexConfigForm : Form
    {
        private readonly TabControl _tabControl;
        /// <summary>
        /// This list stays parallel to _tabControl.TabPages: a tab is added to both or to neither,
        /// so a page index is also an index into this list.
        /// </summary>
        private readonly System.Collections.Generic.List<IGartaNexTab> _tabs = new System.Collections.Generic.List<IGartaNexTab>();

        public GartaNexConfigForm(IList<IGartaNexTab> tabs)
        {
            Text = "野猪CAD 配置";
            try { Icon = GartaNexAppIcon.Get(); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 500);
            // Matching minimum and maximum widths fix the width at 640, so only the height can
            // change, between 320 and 4000.
            MinimumSize = new Size(640, 320);
            MaximumSize = new Size(640, 4000);

            _tabControl = new TabControl { Dock = DockStyle.Fill };
            if (tabs != null)
            {
                foreach (var tab in tabs)
                {
                    // Tabs that are null, have no title, throw from CreateContent or return null
                    // content are dropped silently, and the remaining tabs shift up to fill the
                    // gap.
                    if (tab == null || string.IsNullOrEmpty(tab.Title))
                    {
                        continue;
                    }

                    Control content;
                    try { content = tab.CreateContent(); }
                    catch { continue; }
                    if (content == null)
                    {
                        continue;
                    }

                    content.Dock = DockStyle.Fill;
                    TabPage page = new TabPage(tab.Title);
                    page.Controls.Add(content);
                    _tabControl.TabPages.Add(page);
                    _tabs.Add(tab);
                }
            }

            // The handler is attached only after all pages are added, so adding the first page
            // does not trigger it, which is why the call below is needed.
            _tabControl.SelectedIndexChanged += delegate { NotifyCurrentTab(); };
            Controls.Add(_tabControl);
            // 默认停留在第一个页签时也要触发一次，让账户页先加载数据。
            NotifyCurrentTab();
        }

        private void NotifyCurrentTab()
        {
            try
            {
                // SelectedIndex is -1 when no page was added, and the bounds check then skips the
                // call.
                int idx = _tabControl.SelectedIndex;
                if (idx >= 0 && idx < _tabs.Count)
                {
                    _tabs[idx].OnTabShown();
                }
            }
            catch
            {
                // 事件派发失败仅影响刷新时机，静默忽略。
            }
        }
    }


    /// <summary>
    /// “运行环境”页签：运行时 / 快捷启动 / 关于。
    /// </summary>
    public sealed class GartaNexRuntimeTab : UserControl, IGartaNexTab
    {
        private static readonly Font _font = new Font("Microsoft YaHei UI", 9f);

        public string Title
        {
            get { return "运行环境"; }
        }

        /// <summary>
        /// Returning the control itself means CreateContent should be called only once per
        /// instance.
        /// </summary>
        public Control CreateContent()
        {
            // The tab is its own content, so each GartaNexRuntimeTab instance can be placed on only
            // one page; a new instance is needed per form.
            return this;
        }

        public void OnTabShown()
        {
            // 静态信息页，无需动态刷新。
        }

        public GartaNexRuntimeTab()
        {
            // If Build throws, the tab is still usable but appears empty, and it is kept because
            // it has a title and non-null content.
            try { Build(); } catch { }
        }

        private void Build()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10),
            };
            // The first three rows size to their group boxes, and the last row takes all leftover
            // height at 100 percent, so the groups stay packed at the top as the window grows
            // taller.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            root.Controls.Add(BuildRuntimeGroup(), 0, 0);
            root.Controls.Add(BuildLaunchGroup(), 0, 1);
            root.Controls.Add(BuildAboutGroup(), 0, 2);
            Controls.Add(root);
        }

        // --- 运行环境：只读展示 Rhino 根目录（由 GartaNex.ini 的 RhinoRoot 决定）。
        private GroupBox BuildRuntimeGroup()
        {
            GroupBox group = new GroupBox
            {
                Text = "运行环境",
                Font = _font,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 8),
            };
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
            };
            // The key column is a fixed 96 pixels, and the value column takes the rest of the
            // width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // 增加 Label 同一行
            table.Controls.Add(MakeKeyLabel("Rhino 根目录"), 0, 0);

            Label dirVal = new Label
            {
                Font = _font,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 4, 0, 4),
            };
            // The path is read once when the tab is built. OnTabShown does nothing, so later
            // changes show only in a newly built form. If reading the setting throws, a dash is
            // shown instead.
            try
            {
                dirVal.Text = GartaNexSettings.RhinoRootDirectory;
            }
            catch
            {
                dirVal.Text = "—";
            }
            table.Controls.Add(dirVal, 1, 0);

            // 在下一行增加说明
            Label tip = new Label
            {
                Text = "如需更换 Rhino 版本，请在插件目录的 GartaNex.ini 中配置 RhinoRoot，重启 AutoCAD 后生效。",
                Font = new Font("Microsoft YaHei UI", 8f),
                ForeColor = Color.Gray,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Padding = new Padding(0, 4, 0, 0),
            };
            // 让说明文字横跨两列
            table.Controls.Add(tip, 0, 1);
            // Spanning both columns starts the note under the key label, and MaximumSize width 560
            // with height 0 makes the auto-sized label wrap at 560 pixels and grow downward.
            table.SetColumnSpan(tip, 2);

            group.Controls.Add(table);
            return group;
        }

        // --- 快捷启动
        private GroupBox BuildLaunchGroup()
        {
            GroupBox group = new GroupBox
            {
                Text = "快捷启动",
                Font = _font,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 8),
            };

            // WrapContents false keeps both buttons on one row even when the panel is narrow.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
            };

            Button btnStart = new Button { Text = "启动 CAD GH", Width = 150, Height = 32, Font = _font };
            btnStart.Click += delegate
            {
                // Launch errors are swallowed, so a failed launch gives no message from this
                // dialog.
                try { GartaNex.Entry.GartaNexCommands.LaunchGrasshopper(); } catch { }
            };

            Button btnRhino = new Button { Text = "打开 Rhino 窗口", Width = 150, Height = 32, Font = _font, Margin = new Padding(8, 0, 0, 0) };
            // The 8 pixel left margin spaces this button from the first one.
            btnRhino.Click += delegate
            {
                try { GartaNex.Entry.GartaNexCommands.WB_RHINO(); } catch { }
            };

            flow.Controls.Add(btnStart);
            flow.Controls.Add(btnRhino);
            group.Controls.Add(flow);
            return group;
        }

        // --- 关于
        private GroupBox BuildAboutGroup()
        {
            GroupBox group = new GroupBox
            {
                Text = "关于",
                Font = _font,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 8),
            };
            Label info = new Label
            {
                Text = "野猪CAD 为高级订阅功能。\r\n作者联系方式    微信 example_user    QQ 100000000",
                Font = _font,
                Dock = DockStyle.Top,
                AutoSize = true,
                ForeColor = Color.DimGray,
                MaximumSize = new Size(560, 0),
            };
            group.Controls.Add(info);
            return group;
        }

        /// <summary>
        /// Left anchoring centers the label vertically in its cell, and the same 4 pixel top and
        /// bottom padding as the value label keeps the key and value text on the same line.
        /// </summary>
        private static Label MakeKeyLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = _font,
                ForeColor = Color.Gray,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 4, 0, 4),
            };
        }
    }
}
