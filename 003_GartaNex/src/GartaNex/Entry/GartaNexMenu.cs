/*
 * Adds a "野猪CAD" pull-down menu to AutoCAD's menu bar through the COM interop objects, and logs
 * each step when the shared log switch is on. EnsureInstalled calls Install and remembers a
 * successful result, so later calls do nothing. Install gets the COM application, takes the first
 * menu group, and adds the menu unless one with the same name is already there. It then appends
 * items, separators and a "Rhino功能" submenu, puts the menu at the end of the menu bar, and turns
 * the MENUBAR system variable on if it is 0.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Interop;
using Rhino.Inside.AutoCAD.Interop; // GartaNexLogGate：统一日志开关
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GartaNex.Entry
{
    /// <summary>
    /// AutoCAD 菜单栏 API 注入（野猪CAD 菜单）。
    ///
    /// 用法：
    ///   GartaNexMenu.EnsureInstalled();
    ///
    /// 菜单项绑定：
    ///   "野猪CAD配置"      -> WBCADCONFIG
    ///   "启动 CAD GH"      -> WBGH
    ///   "打开 Rhino 窗口"  -> WBRHINO
    ///   "野猪官网"         -> WBCADWEBSITE
    ///
    /// 菜单结构：
    ///   <Top>
    ///     野猪CAD配置            ^C^C WBCADCONFIG
    ///     ----------
    ///     启动 CAD GH            ^C^C WBGH
    ///     打开 Rhino 窗口         ^C^C WBRHINO
    ///     Rhino功能              >
    ///     ----------
    ///     野猪官网               ^C^C WBCADWEBSITE
    /// </summary>
    public static class GartaNexMenu
    {
        /// <summary>
        /// Matched by exact ordinal comparison against existing menu names, so the same menu is
        /// never added to a group twice.
        /// </summary>
        private static readonly string MenuName = "野猪CAD";

        /// <summary>
        /// Only EnsureInstalled sets this; calling Install directly leaves IsInstalled unchanged.
        /// </summary>
        private static bool _installed;

        public static bool IsInstalled => _installed;

        /// <summary>调试日志（受统一开关 GartaNexLogGate 控制，写 %AppData%\Grasshopper\AlneVia\pick-debug.log）。</summary>
        private static void Log(string message)
        {
            if (!GartaNexLogGate.Enabled) return;
            // Any I/O error while logging is swallowed, so logging can never make an install fail.
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "pick-debug.log");
                File.AppendAllText(file, $"[{DateTime.Now:HH:mm:ss.fff}] GartaNexMenu: {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// 安装菜单（仅在尚未安装成功时执行）。
        /// </summary>
        public static void EnsureInstalled()
        {
            if (_installed) return;
            // A false result is not cached, so the next EnsureInstalled call runs Install again.
            _installed = Install();
        }

        public static bool Install()
        {
            Log("Install 被调用");
            AcadApplication app;
            AcadMenuGroup menuGroup;
            try
            {
                app = (AcadApplication)AcApplication.AcadApplication;
                Log($"AcadApplication = {(app == null ? "null" : "OK")}");
                if (app == null) return false;

                // Only the first menu group is searched and changed.
                menuGroup = ((IAcadMenuGroups)app.MenuGroups).Item(0);
                Log($"MenuGroups.Item(0) = {(menuGroup == null ? "null" : "OK")}");
                if (menuGroup == null || menuGroup.Menus == null) return false;

                // 幂等：同名菜单已存在则跳过
                foreach (AcadPopupMenu m in menuGroup.Menus)
                {
                    // On a match Install returns true at once, so the MENUBAR step below does not
                    // run.
                    if (m != null && string.Equals(m.Name, MenuName, StringComparison.Ordinal))
                    {
                        Log("已存在同名菜单，跳过（幂等）");
                        return true;
                    }
                }

                // Any exception from here up to InsertInMenuBar is caught below and gives false. A
                // menu already added stays in the group, so a later call finds it by name and
                // returns true.
                var gartaNex = menuGroup.Menus.Add(MenuName);
                Log($"Menus.Add 完成 = {(gartaNex == null ? "null" : "OK")}");
                if (gartaNex == null) return false;

                // Settings
                gartaNex.AddMenuItem((object)gartaNex.Count, "野猪CAD配置", "WBCADCONFIG ");
                // Each item goes in at the current Count, so the menu order matches the order of
                // these calls. The trailing space in each macro string ends the command, like
                // pressing Enter.
                gartaNex.AddSeparator((object)gartaNex.Count);

                // Top-level commands
                gartaNex.AddMenuItem((object)gartaNex.Count, "启动 CAD GH", "WBGH ");
                gartaNex.AddMenuItem((object)gartaNex.Count, "打开 Rhino 窗口", "WBRHINO ");

                // ---- Rhino功能 子菜单 ----
                try
                {
                    // The submenu has its own try block, so a failure here is only logged and the
                    // separator and website item are still added.
                    var rhinoSub = gartaNex.AddSubMenu(gartaNex.Count, "Rhino功能");
                    if (rhinoSub != null)
                    {
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "Rhino 包管理器", "RHINO_PACKAGE_MANGER ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "RhinoInside 设置", "RHINO_INSIDE_SETTINGS ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "BREP 转换器", "RHINO_INSIDE_CONVERT_BREP ");

                        rhinoSub.AddSeparator((object)rhinoSub.Count);
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 求解器开关", "GRASSHOPPER_TOGGLE_SOLVER ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 重新运算", "GRASSHOPPER_RECOMPUTE ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 播放器", "GRASSHOPPER_PLAYER ");

                        rhinoSub.AddSeparator((object)rhinoSub.Count);
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "Rhino 预览开关", "TOGGLE_RHINO_PREVIEW ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 预览-着色", "GRASSHOPPER_PREVIEW_SHADED ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 预览-线框", "GRASSHOPPER_PREVIEW_WIREFRAME ");
                        rhinoSub.AddMenuItem((object)rhinoSub.Count, "GH 预览-关闭", "GRASSHOPPER_PREVIEW_OFF ");
                        Log("Rhino功能 二级菜单已添加");
                    }
                }
                catch (Exception subEx) { Log($"Rhino功能 二级菜单异常: {subEx.GetType().Name}: {subEx.Message}"); }

                // 官网（分隔线插在 Rhino功能 之后）
                gartaNex.AddSeparator((object)gartaNex.Count);
                gartaNex.AddMenuItem((object)gartaNex.Count, "野猪官网", "WBCADWEBSITE ");

                // 写入 MenuBar 位置（追加到菜单栏末尾）
                gartaNex.InsertInMenuBar((object)((IAcadMenuBar)app.MenuBar).Count);
                Log("InsertInMenuBar 完成");
            }
            catch (Exception ex)
            {
                Log($"Install 异常: {ex.GetType().Name}: {ex.Message}");
                return false;
            }

            // 默认开启 AutoCAD 经典菜单栏（MENUBAR=1 显示、=0 隐藏）
            // 仅在当前值为 0 时才改为 1，不覆盖其他状态。
            try
            {
                var mbVal = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUBAR");
                Log($"MENUBAR = {(mbVal == null ? "null" : mbVal.ToString())}");
                // Only the value 0 is changed, to 1, so any other value the user set is kept.
                if (mbVal != null && System.Convert.ToInt16(mbVal) == 0)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1);
            }
            catch (Exception ex) { Log($"MENUBAR 设置异常: {ex.GetType().Name}: {ex.Message}"); }

            // Returns true even if reading or setting MENUBAR failed, because that error is only
            // logged.
            return true;
        }
    }
}
