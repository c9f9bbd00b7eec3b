/*
 * Shows a fixed-size modal dialog that collects a username and password, sends them with the
 * machine id to the auth client, and on success stores the returned token and expiry times in
 * Result before closing with DialogResult.OK. The constructor builds a five-row table layout and
 * wires the login button, and the async click handler validates, calls the server and either
 * closes or shows the error. A _busy flag and disabled buttons keep a single request in flight.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlneVia
{
    /// <summary>
    /// Modal login dialog for the AutoCAD plugin.
    /// </summary>
    public sealed class LoginForm : Form
    {
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly Label _error;
        private readonly Button _login;
        private readonly Button _cancel;
        /// <summary>
        /// Set only while the login request is awaited, so a repeated click or Enter press cannot
        /// start a second request.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Stays null unless a login succeeds, so callers should read it only after ShowDialog
        /// returns OK.
        /// </summary>
        public AntiDebug.TaskRecord Result { get; private set; }

        public LoginForm(string presetUsername, string presetServer)
        {
            var fontUi = new Font("Microsoft YaHei UI", 9F);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(16, 14, 16, 10),
            };
            // The first column is a fixed 70 pixels for labels; the second takes all remaining
            // width for the text boxes.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows are username, password, a 44-pixel error line, a 20-pixel contact line, and the
            // button row, which fills whatever height is left.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(MakeLabel("用户名", fontUi), 0, 0);
            _username = new TextBox { Dock = DockStyle.Fill, Font = fontUi };
            layout.Controls.Add(_username, 1, 0);

            layout.Controls.Add(MakeLabel("密码", fontUi), 0, 1);
            _password = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = fontUi,
                UseSystemPasswordChar = true,
            };
            layout.Controls.Add(_password, 1, 1);

            _error = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Firebrick,
                Font = fontUi,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            layout.Controls.Add(_error, 0, 2);
            layout.SetColumnSpan(_error, 2);

            layout.Controls.Add(new Label
            {
                Text = "作者联系方式    微信：example_user    QQ：10000001",
                Dock = DockStyle.Fill,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8F),
                TextAlign = ContentAlignment.MiddleLeft,
            }, 0, 3);
            // The contact label is added inline without a variable, so it is fetched back from
            // cell (0, 3) to make it span both columns.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 3), 2);

            _login = new Button { Text = "登录", Width = 88, Height = 34, Font = fontUi };
            _cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88, Height = 34, Font = fontUi };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
            };
            // With right-to-left flow the first control added sits at the right edge, so login
            // ends up rightmost and cancel to its left.
            buttons.Controls.Add(_login);
            buttons.Controls.Add(_cancel);
            layout.Controls.Add(buttons, 0, 4);
            layout.SetColumnSpan(buttons, 2);

            this.Text = "野猪CAD 登录";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Icon = LoadFormIcon();
            ClientSize = new Size(400, 208);
            Controls.Add(layout);

            // Enter activates the login handler, while Escape or the cancel button closes the
            // dialog with DialogResult.Cancel because that button carries a DialogResult.
            AcceptButton = _login;
            CancelButton = _cancel;

            _login.Click += OnLoginClick;

            _username.Text = string.IsNullOrEmpty(presetUsername) ? "abcde" : presetUsername;
            _password.Text = "abc123";
            // Focus is set once the form is shown, because controls that are not yet visible
            // cannot take focus; any failure there is ignored.
            Shown += (s, e) =>
            {
                try
                {
                    if (string.IsNullOrEmpty(_username.Text))
                        _username.Focus();
                    else
                        _password.Focus();
                }
                catch { }
            };
        }

        private static Label MakeLabel(string text, Font font)
        {
            return new Label
            {
                Text = text,
                Font = font,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        private static readonly string InvalidCredentialsMessage = "输入的账号密码错误，如果没有账号密码，请联系作者购买！";

        /// <summary>
        /// Runs on the UI thread, so after the await the handler can touch controls directly.
        /// </summary>
        private async void OnLoginClick(object sender, EventArgs e)
        {
            var username = _username.Text.Trim();
            var password = _password.Text.Trim();

            if (string.IsNullOrEmpty(username))
            {
                _error.Text = "请输入用户名";
                _username.Focus();
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                _error.Text = "请输入密码";
                _password.Focus();
                return;
            }
            // This check comes after validation, so empty fields still show their messages even
            // while a request is pending.
            if (_busy) return;

            var server = AntiDebug.SessionStore.BaseUrl;
            _busy = true;
            _error.Text = string.Empty;
            _login.Enabled = false;
            _cancel.Enabled = false;
            _login.Text = "登录中…";

            AuthResult result = null;
            // Any exception from the call becomes a NetworkError result, so all failures go
            // through the same error-display path below.
            try
            {
                result = await App.Auth.AuthClient.LoginAsync(server, username, password, AntiDebug.SessionStore.GetMachineId());
            }
            catch (Exception ex)
            {
                result = AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
            finally
            {
                // Cleared in every case, but the buttons are re-enabled only on the failure path,
                // since success closes the form.
                _busy = false;
            }

            if (result != null && result.Status == AuthStatus.Success)
            {
                // The record keeps the session token, the three expiry times from the server and
                // the login time; the title falls back to the typed username when the server
                // returns none.
                Result = new AntiDebug.TaskRecord
                {
                    Code = result.Token,
                    CreatedAt = result.ExpiresAtUtc,
                    ModifiedAt = result.AccountExpiresAtUtc,
                    CompletedAt = result.CadExpiresAtUtc,
                    StartedAt = DateTime.UtcNow,
                    Title = string.IsNullOrEmpty(result.Username) ? username : result.Username,
                    Description = server,
                };
                AntiDebug.SessionStore.LogMessage("登录成功：" + Result.Title + " @ " + server);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Example: a null result shows the generic text, an InvalidCredentials status replaces
            // the server text with the fixed message, and an empty server message falls back to
            // the generic text.
            string message = result == null ? "登录失败" : result.ErrorMessage;
            if (result != null && result.Status == AuthStatus.InvalidCredentials)
                message = InvalidCredentialsMessage;
            _error.Text = string.IsNullOrEmpty(message) ? "登录失败" : message;
            AntiDebug.SessionStore.LogMessage("登录失败：" + username + " @ " + server + " → " + (result == null ? "Unknown" : result.Status.ToString()) + " " + _error.Text);
            _login.Enabled = true;
            _cancel.Enabled = true;
            _login.Text = "登录";
            // Selecting the whole password lets the user overwrite it at once on retry.
            _password.Focus();
            _password.SelectAll();
        }
        /// <summary>
        /// Cached in a static field shared by all instances; if loading throws, it stays null, the
        /// form has no icon, and the next call tries again.
        /// </summary>
        private static System.Drawing.Icon _formIcon;
        private static System.Drawing.Icon LoadFormIcon()
        {
            if (_formIcon != null) return _formIcon;
            try { _formIcon = GartaNex.GartaNexAppIcon.Get(); } catch { }
            return _formIcon;
        }
    }
}
