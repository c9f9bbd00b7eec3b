/*
 * Provides a settings page for preview point markers and for whether unstable Grasshopper
 * components are visible, and the control itself serves as the tab content. The constructor lays
 * out two checkboxes, a pixel-size spinner and a save button in a two-column table. OnTabShown
 * copies the current GartaNexSettings values into those controls. The save button writes the
 * values back, applies the point settings to PreviewLineWeightOverrule, and re-applies component
 * visibility only when a Grasshopper assembly is loaded. Errors while loading are swallowed;
 * errors while saving are shown in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex
{
    public sealed class GartaNexToolsTab : UserControl, IGartaNexTab
    {
        public string Title => "CAD小工具";

        /// <summary>
        /// One static font is shared by every control, including the labels built by MakeKeyLabel.
        /// </summary>
        private static readonly Font _font = new Font("Microsoft YaHei UI", 9F);
        private readonly CheckBox _chkPointX = new CheckBox { Text = "预览点显示为 X 形标记", Font = _font, AutoSize = true };
        private readonly CheckBox _chkUnstable = new CheckBox { Text = "显示未调试组件（不稳定，默认隐藏）", Font = _font, AutoSize = true };
        /// <summary>
        /// Allows whole pixels from 2 to 40; OnTabShown clamps stored values into this range
        /// because setting Value outside Minimum..Maximum throws.
        /// </summary>
        private readonly NumericUpDown _numPointSizePx = new NumericUpDown { Minimum = 2, Maximum = 40, DecimalPlaces = 0, Width = 70, Font = _font };
        private readonly Button _btnSave = new Button { Text = "保存设置", Font = _font, AutoSize = true, Padding = new Padding(14, 5, 14, 5) };

        public GartaNexToolsTab()
        {
            BackColor = Color.White;
            // AutoScroll adds scroll bars when the tab is smaller than the top-docked, auto-sized
            // panel.
            AutoScroll = true;

            var panel = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                ColumnCount = 2,
                AutoSize    = true,
                Padding     = new Padding(16, 14, 16, 6)
            };
            // Column 0 is a fixed 90 px for key labels and column 1 sizes to the spinner; the
            // checkboxes and the button span both columns.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Incremented after each control so that each one lands on its own row.
            int row = 0;

            // 点显示为 X 形
            panel.Controls.Add(_chkPointX, 0, row);
            panel.SetColumnSpan(_chkPointX, 2);
            row++;

            // X 形大小
            panel.Controls.Add(MakeKeyLabel("X形大小（像素）"), 0, row);
            panel.Controls.Add(_numPointSizePx, 1, row);
            row++;

            // 显示未调试组件（跨两列）
            panel.Controls.Add(_chkUnstable, 0, row);
            panel.SetColumnSpan(_chkUnstable, 2);
            row++;

            // 保存按钮
            panel.Controls.Add(_btnSave, 0, row);
            panel.SetColumnSpan(_btnSave, 2);
            _btnSave.Click += (s, e) => SaveSettings();

            Controls.Add(panel);
        }

        /// <summary>
        /// Returns this same instance, so repeated calls hand out one control and do not build a
        /// new one.
        /// </summary>
        public Control CreateContent() => this;

        private static Label MakeKeyLabel(string text) =>
            new Label
            {
                Text      = text,
                Font      = _font,
                ForeColor = Color.Gray,
                AutoSize  = true,
                Anchor    = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(0, 4, 0, 4)
            };

        /// <summary>
        /// Compares simple assembly names case-insensitively, and any exception counts as not
        /// loaded. SaveSettings uses this result to decide whether to call
        /// GartaNexUnstableComponents.
        /// </summary>
        private static bool IsGrasshopperLoaded()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                    if (string.Equals(assemblies[i].GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// If reading a setting throws, the controls that were not yet assigned keep their previous
        /// values.
        /// </summary>
        public void OnTabShown()
        {
            try
            {
                _chkPointX.Checked           = GartaNexSettings.PreviewPointXEnabled;
                // Worked example: a stored 50 gives Math.Min(40, 50) = 40 and then Math.Max(2, 40)
                // = 40, while a stored 0 becomes 2.
                _numPointSizePx.Value        = Math.Max((int)_numPointSizePx.Minimum, Math.Min((int)_numPointSizePx.Maximum, GartaNexSettings.PreviewPointSizePixels));
                _chkUnstable.Checked         = GartaNexSettings.UnstableComponentsVisible;
            }
            catch { }
        }

        /// <summary>
        /// Values are read from the controls first. Preview settings are saved and then pushed to
        /// the overrule instance. Visibility is saved even without Grasshopper, so only the live
        /// apply is skipped. An exception at any step skips the remaining steps and the success
        /// box, but steps already done stay done.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                bool pointX    = _chkPointX.Checked;
                int  pointSize = (int)_numPointSizePx.Value;
                bool unstable  = _chkUnstable.Checked;

                GartaNexSettings.SavePreviewSettings(pointX, pointSize);
                PreviewLineWeightOverrule.Instance.ApplySettings(pointX, pointSize);

                GartaNexSettings.SaveUnstableVisibility(unstable);
                if (IsGrasshopperLoaded())
                    GartaNexUnstableComponents.Apply(unstable);

                MessageBox.Show(this, "预览增强设置已保存并生效。", "野猪CAD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "野猪CAD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
