using System;
using System.Linq;
using System.Windows.Forms;
using AlneVia;
using AntiDebug;
using Autodesk.AutoCAD.Interop;
using GartaNex.Entry;
using GartaNex.Entry.Services;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GartaNex.Tests
{
    /// <summary>The licence gate in front of WBGH / WBRHINO / WBCADUPDATE, and what WBGH / WBRHINO do behind it: menu, launch chain, sentry.</summary>
    public class GateMenuAndLaunchTests : GateTestBase
    {
        /// <summary>
        /// Every popup menu in group zero with the product's menu name; tests count them, so a
        /// duplicate install shows up as two.
        /// </summary>
        private AcadPopupMenu[] Menus() => App.MenuGroups.Item(0).Menus.Cast<AcadPopupMenu>().Where(m => m.Name == "野猪CAD").ToArray();
        /// <summary>
        /// Flattens a menu into label=macro entries joined by "|", with submenus nested in
        /// brackets, so one string comparison checks the whole tree; a separator appears as "="
        /// with an empty label and macro.
        /// </summary>
        private static string Shape(AcadPopupMenu m) => string.Join("|", m.Items.Select(i => i.SubMenu != null ? i.Label + "[" + Shape(i.SubMenu) + "]" : i.Label + "=" + i.Macro));

        [Fact]
        public void MenuIsAddedToGroupZeroAndTheMenuBarAndTurnsMenubarOn()
        {
            GartaNexMenu.EnsureInstalled();

            var menu = Menus().Single();
            // Each macro ends in a space, which AutoCAD treats as Enter after the command name;
            // any change of label, order or macro breaks this string.
            Assert.Equal("野猪CAD配置=WBCADCONFIG |=|启动 CAD GH=WBGH |打开 Rhino 窗口=WBRHINO |Rhino功能[Rhino 包管理器=RHINO_PACKAGE_MANGER |"
                + "RhinoInside 设置=RHINO_INSIDE_SETTINGS |BREP 转换器=RHINO_INSIDE_CONVERT_BREP |=|GH 求解器开关=GRASSHOPPER_TOGGLE_SOLVER |"
                + "GH 重新运算=GRASSHOPPER_RECOMPUTE |GH 播放器=GRASSHOPPER_PLAYER |=|Rhino 预览开关=TOGGLE_RHINO_PREVIEW |GH 预览-着色=GRASSHOPPER_PREVIEW_SHADED |"
                + "GH 预览-线框=GRASSHOPPER_PREVIEW_WIREFRAME |GH 预览-关闭=GRASSHOPPER_PREVIEW_OFF ]|=|野猪官网=WBCADWEBSITE ", Shape(menu));
            // The menu must be the last menu-bar entry, and MENUBAR must go from the base's 0 to 1
            // so the bar is shown.
            Assert.Same(menu, App.MenuBar.Item(App.MenuBar.Count - 1));
            Assert.Equal(1, Convert.ToInt32(Acad.GetSystemVariable("MENUBAR")));
        }

        [Fact]
        public void MenuIsInstalledOnceAndRetriedWithoutTheComApplication()
        {
            // Without the COM application the install cannot run and must not be marked done, so a
            // later call can retry.
            Acad.AcadApplication = null;
            GartaNexMenu.EnsureInstalled();
            Assert.False(GartaNexMenu.IsInstalled);

            Acad.AcadApplication = App;
            // A nonzero MENUBAR is kept as it is (2 stays 2), unlike the 0 that the first test
            // sees switched to 1.
            Acad.SetSystemVariable("MENUBAR", 2);
            GartaNexMenu.EnsureInstalled();
            GartaNexMenu.EnsureInstalled();
            Assert.True(GartaNexMenu.IsInstalled);
            int items = Menus().Single().Count;
            // A direct Install after EnsureInstalled returns true but adds no items and no second
            // menu-bar entry.
            Assert.True(GartaNexMenu.Install());
            Assert.Equal(items, Menus().Single().Count);
            Assert.Equal(1, App.MenuBar.Count);
            Assert.Equal(2, Convert.ToInt32(Acad.GetSystemVariable("MENUBAR")));

            // A menu of that name left by an earlier load counts as installed: nothing added, MENUBAR untouched.
            App.MenuGroups.Item(0).Menus.Item(0).RemoveFromMenuBar();
            Acad.SetSystemVariable("MENUBAR", 0);
            Assert.True(GartaNexMenu.Install());
            Assert.Equal(0, App.MenuBar.Count);
            Assert.Equal(0, Convert.ToInt32(Acad.GetSystemVariable("MENUBAR")));
        }

        [Fact]
        public void LaunchChainsBehindTheGateLeaveTheirEffects()
        {
            // A manifest one major version above the current one gives the background check
            // something to report, and the saved session gives the sentry something to verify.
            Publish(Newer, new byte[] { 1, 2, 3 });
            SaveSession();
            // The steps of WBGH after its licence line, in its order.
            Output.Capture(() =>
            {
                GartaNexCanvasEditPasteFix.Install();
                GartaNexMenu.EnsureInstalled();
                Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadCommands.GRASSHOPPER();
                GartaNexAuth.StartSentry();
                UpdateFlow.CleanupAndBackgroundCheck();
            });
            // The paste fix's user32 hooks fail here; its own catch leaves it uninstalled.
            Assert.False((bool)GetStatic(typeof(GartaNexCanvasEditPasteFix), "_installed"));
            Assert.Single(Menus());
            Assert.Equal(1, Convert.ToInt32(Acad.GetSystemVariable("MENUBAR")));
            // The component library loaded by the GRASSHOPPER launch from the Grasshopper
            // instance's library folder.
            Assert.Contains(Grasshopper.Instances.ComponentServer.Libraries, l => l.Name == "野猪CAD组件");
            // The sentry's verify request runs in the background, so the test pumps until the
            // server has logged one.
            Assert.True(Ui.Pump(() => Count("/api/auth/verify") > 0));
            string notice = "";
            // The notice is written at an idle, so idles are raised and their output is gathered
            // until it appears; the next line requires it exactly once across all of them.
            Assert.True(Ui.Pump(() => (notice += Output.Capture(Acad.RaiseIdle)).Contains("发现新版本 " + Newer)));
            Assert.Single(notice.Split('\n'), l => l.Contains("发现新版本"));

            // The steps of WBRHINO after its licence line: no second menu, sentry or background check.
            Output.Capture(() =>
            {
                GartaNexMenu.EnsureInstalled();
                Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadCommands.RHINO();
                GartaNexAuth.StartSentry();
                UpdateFlow.CleanupAndBackgroundCheck();
            });
            // Pumps half a second with no exit condition, so a second sentry or background check
            // would have time to reach the server before the counts below.
            Ui.Pump(() => false, 500);
            Assert.Single(Menus());
            Assert.Equal(1, Count("/api/auth/verify"));
            // One manifest request over both commands, and nothing pending at the next idle, show
            // that the background check runs once per process.
            Assert.Equal(1, Count("manifest.json"));
            Assert.Equal("", Output.Capture(Acad.RaiseIdle));
        }

        [Fact]
        public void SentryVerifiesACachedSessionOnceAndKeepsItOnAnUnsignedReply()
        {
            // Without a saved session the sentry makes no request at all.
            GartaNexAuth.StartSentry();
            Ui.Pump(() => false, 500);
            Assert.Equal(0, Count("/api/auth/"));

            // Back to a fresh process, so the sentry can start again, this time with a cached
            // session.
            ResetProcessState();
            SaveSession();
            GartaNexAuth.StartSentry();
            GartaNexAuth.StartSentry();
            Assert.True(Ui.Pump(() => Count("/api/auth/verify") > 0));
            Ui.Pump(() => false, 1000);
            // Two StartSentry calls still give a single verify after a further second, and the
            // session survives the reply.
            Assert.Equal(1, Count("/api/auth/verify"));
            Assert.NotNull(SessionStore.LoadSession());

            // An invalidated session is told on the command line at the next idle.
            SessionStore.RaiseInvalidated();
            Assert.Contains("登录已失效", Output.Capture(Acad.RaiseIdle));
            Assert.Null(SessionStore.LoadSession());
        }

        [Fact]
        public void GatedCommandsStopAtTheLoginFormEvenWithACachedSession()
        {
            // A cached session whose token no key can verify does not pass the gate.
            SaveSession();
            Assert.NotNull(SessionStore.LoadSession());
            // WBGH and WBRHINO through the runtime tab's buttons, WBCADUPDATE as typed.
            GartaNexConfig.Show();
            // The configuration window that Show opens is found among the open forms by its title.
            var tabs = Ui.Find<TabControl>(Application.OpenForms.Cast<Form>().Single(f => f.Text == "野猪CAD 配置"));
            // The account tab refreshes the account online, and does not log out on the server.
            Assert.True(Ui.Pump(() => Count("/api/auth/me") > 0));
            Assert.Equal(0, Count("/api/auth/logout"));
            // Tab index 2 holds the launch buttons; for each command the login form must appear,
            // is cancelled, and nothing may be printed.
            tabs.SelectedIndex = 2;
            var commands = new Action[] { Ui.Button(tabs.TabPages[2], "启动 CAD GH").PerformClick, Ui.Button(tabs.TabPages[2], "打开 Rhino 窗口").PerformClick, GartaNexCommands.WB_UPDATE };
            foreach (var command in commands)
            {
                bool asked = false;
                Ui.OnDialog<LoginForm>(login => { asked = true; Ui.Button(login, "取消").PerformClick(); });
                string output = Output.Capture(command);
                Assert.True(asked);
                Assert.Equal("", output);
            }
            // Cancelling stopped all three commands before their effects: no menu, MENUBAR still 0
            // from the base constructor, and the sentry flag still 0.
            Assert.Empty(Menus());
            Assert.Equal(0, Convert.ToInt32(Acad.GetSystemVariable("MENUBAR")));
            Assert.Equal(0, (int)GetStatic(typeof(GartaNexAuth), "_sentryStarted"));
        }
    }
}
