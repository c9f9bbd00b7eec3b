using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlneVia;
using Xunit;

namespace GartaNex.Tests
{
    /// <summary>Jobs of the AutoCAD plug-in that need no licence: the config dialog, the login form.</summary>
    public class AcadPluginTests : IDisposable
    {
        private readonly Server _server = new Server();

        /// <summary>
        /// Closes every form a test opened, so the next test's lookup in ShowConfig finds exactly
        /// one config window.
        /// </summary>
        public void Dispose()
        {
            Ui.CloseAll();
            _server.Dispose();
        }

        private static Form ShowConfig()
        {
            GartaNexConfig.Show();
            // Single throws when no undisposed config window is open, or when more than one is.
            return Application.OpenForms.Cast<Form>().Single(f => f.Text == "野猪CAD 配置" && !f.IsDisposed);
        }

        [Fact]
        public void ConfigShowsThreeTabsSignedOutAndTheIniRhinoRoot()
        {
            // Builds a Rhino root under the server's folder, with an empty System\RhinoCommon.dll,
            // and saves it as RhinoRoot so the third tab can be checked for this exact path.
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
            // The log callback is fed from the server side, so additions to the list are locked.
            _server.Auth.Log = p => { lock (requests) requests.Add(p); };
            var tabs = Ui.Find<TabControl>(ShowConfig());
            string shown = null;
            // Registered before the account tab's button is clicked, because that click opens the
            // login form this handler drives.
            Ui.OnDialog<LoginForm>(login =>
            {
                Ui.Button(login, "登录").PerformClick();
                // The reply comes back asynchronously, so this pumps messages until a non-empty
                // red error label appears.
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
                // A username of only spaces counts as empty.
                boxes[0].Text = "  ";
                Ui.Button(login, "登录").PerformClick();
                Assert.Equal("请输入用户名", error.Text);
                boxes[0].Text = "someone";
                boxes[1].Text = "";
                Ui.Button(login, "登录").PerformClick();
                Assert.Equal("请输入密码", error.Text);
            }
            // Both refusals happen before any request reaches the server.
            Assert.Empty(requests);
        }
    }
}
