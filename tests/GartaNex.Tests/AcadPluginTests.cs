using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlneVia;
using GartaNex.Entry;
using Xunit;

namespace GartaNex.Tests
{
    /// <summary>Jobs of the AutoCAD plug-in that need no licence: the config dialog, the login form, the gate.</summary>
    public class AcadPluginTests : IDisposable
    {
        private readonly Server _server = new Server();

        public void Dispose()
        {
            Ui.CloseAll();
            _server.Dispose();
        }

        private static Form ShowConfig()
        {
            GartaNexConfig.Show();
            return Application.OpenForms.Cast<Form>().Single(f => f.Text == "野猪CAD 配置" && !f.IsDisposed);
        }

        [Fact]
        public void ConfigShowsThreeTabsSignedOutAndTheIniRhinoRoot()
        {
            var root = Path.Combine(_server.Folder, "Rhino 8");
            Directory.CreateDirectory(Path.Combine(root, "System"));
            File.WriteAllText(Path.Combine(root, "System", "RhinoCommon.dll"), "");
            GartaNexSettings.SaveValues(new Dictionary<string, string> { ["RhinoRoot"] = root });

            var form = ShowConfig();
            var tabs = Ui.Find<TabControl>(form);
            Assert.Equal(new[] { "我的", "CAD小工具", "运行环境" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.True(Ui.Find<Label>(tabs.TabPages[0], l => l.Text == "当前未登录").Parent.Visible);
            Assert.Contains(Ui.All(tabs.TabPages[2]), c => c is Label && c.Text == root);
            Assert.NotNull(Ui.Button(tabs.TabPages[2], "启动 CAD GH"));
        }

        [Fact]
        public void LoginFromTheAccountTabIsRefusedAsAConnectionError()
        {
            var requests = new List<string>();
            _server.Auth.Log = p => { lock (requests) requests.Add(p); };
            var tabs = Ui.Find<TabControl>(ShowConfig());
            string shown = null;
            Ui.OnDialog<LoginForm>(login =>
            {
                Ui.Button(login, "登录").PerformClick();
                Ui.Pump(() => Ui.All(login).OfType<Label>().Any(l => l.ForeColor == System.Drawing.Color.Firebrick && l.Text != ""));
                shown = Ui.All(login).OfType<Label>().First(l => l.ForeColor == System.Drawing.Color.Firebrick).Text;
                Ui.Button(login, "取消").PerformClick();
            });
            Ui.Button(tabs.TabPages[0], "立即登录").PerformClick();

            Assert.Equal("服务器连接异常，请检查网络后重试", shown);
            Assert.Contains(requests, p => p.Contains("/api/auth/login"));
            Assert.Null(AntiDebug.SessionStore.LoadSession());
        }

        [Fact]
        public void LoginFormChecksEmptyFieldsWithoutARequest()
        {
            var requests = new List<string>();
            _server.Auth.Log = p => { lock (requests) requests.Add(p); };
            using (var login = new LoginForm(null, null))
            {
                login.Show();
                var boxes = Ui.All(login).OfType<TextBox>().ToList();
                var error = Ui.All(login).OfType<Label>().First(l => l.ForeColor == System.Drawing.Color.Firebrick);
                boxes[0].Text = "  ";
                Ui.Button(login, "登录").PerformClick();
                Assert.Equal("请输入用户名", error.Text);
                boxes[0].Text = "someone";
                boxes[1].Text = "";
                Ui.Button(login, "登录").PerformClick();
                Assert.Equal("请输入密码", error.Text);
            }
            Assert.Empty(requests);
        }

        [Fact]
        public void GatedCommandsStopAtTheLoginFormEvenWithACachedSession()
        {
            // A cached session whose token no key can verify does not pass the gate.
            AntiDebug.SessionStore.SaveSession(new AntiDebug.TaskRecord
            {
                Code = "a.b.c", Title = "someone", Description = _server.Auth.Url,
                CreatedAt = DateTime.UtcNow.AddDays(1), StartedAt = DateTime.UtcNow,
            });
            Assert.NotNull(AntiDebug.SessionStore.LoadSession());

            var commands = new Action[] { GartaNexCommands.LaunchGrasshopper, GartaNexCommands.WB_RHINO, GartaNexCommands.WB_UPDATE };
            foreach (var command in commands)
            {
                bool asked = false;
                Ui.OnDialog<LoginForm>(login => { asked = true; Ui.Button(login, "取消").PerformClick(); });
                string output = Output.Capture(command);
                Assert.True(asked);
                Assert.Equal("", output);
            }
            var app = (Autodesk.AutoCAD.Interop.AcadApplication)Autodesk.AutoCAD.ApplicationServices.Core.Application.AcadApplication;
            Assert.DoesNotContain(app.MenuGroups.Item(0).Menus.Cast<Autodesk.AutoCAD.Interop.AcadPopupMenu>(), m => m.Name == "野猪CAD");
            Assert.Equal(0, Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUBAR")));
        }

        [Fact]
        public void WebsiteCommandEndsWithoutAnException()
        {
            GartaNexCommands.WB_WEBSITE();
        }
    }
}
