/*
 * Builds the "我的" tab as a WinForms control. It shows a login prompt or the signed-in account's
 * details, with a plugin-update section under them. Login state comes only from the saved session
 * returned by GartaNexAuth.LoadSession. When that session has a code, the account table is filled
 * from the cache and then refreshed from the server, falling back to the cache on network errors
 * and logging out on other failures. The update section is a view over the static UpdateState plus
 * a local error string. It is redrawn by RefreshUpdatePanel after every check, download, ignore or
 * StateChanged notification, and most handlers swallow exceptions, leaving the UI as it was.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using AntiDebug;
using App.Auth;
using GartaNex.Entry.Services;

namespace GartaNex
{
    /// <summary>
    /// “野猪CAD” → “我的”标签页：账号信息、退出登录与插件更新。
    ///
    /// 退出登录点击时弹原生 MessageBox 确认。
    /// </summary>
    public sealed class GartaNexAccountTab : UserControl, IGartaNexTab
    {
        /// <summary>
        /// Both panels are Dock=Fill children of this control; RefreshState keeps exactly one of
        /// them visible, based on whether the saved session has a non-empty Code.
        /// </summary>
        private Panel _loginPanel;
        private Panel _accountPanel;

        /// <summary>
        /// Value labels returned by AddInfoRow; FillFromCache or FillFromMe overwrites them on each
        /// refresh, so they may still hold old text while the account panel is hidden.
        /// </summary>
        private Label _lblUsername;
        private Label _lblCreated;
        private Label _lblCadExpiry;
        private Label _lblAccExpiry;
        private Label _lblMachineId;
        private Label _lblSource;
        private Button _btnLogout;

        // 插件更新 UI（嵌进本标签页，不另起标签——需求：放"我的"里）
        private Label _lblCurVersion;
        /// <summary>
        /// Written by RefreshUpdatePanel and also directly by CheckUpdateAsync and DoUpdateAsync
        /// while they run; the next RefreshUpdatePanel replaces any text written directly.
        /// </summary>
        private Label _lblUpdateStatus;
        private Label _lblUpdateNotes;
        private Button _btnCheckUpdate;
        /// <summary>
        /// Apart from the moment a download starts, its text, Enabled state and colour are set only
        /// by RefreshUpdatePanel.
        /// </summary>
        private Button _btnDoUpdate;
        private LinkLabel _lnkIgnore;

        // 更新下载进度条（带速度）
        private ProgressBar _dlProgress;
        private Label _lblDlSpeed;
        private Panel _dlPanel;

        // 防并发：检查更新 / 更新下载共用

        private bool _busyUpdate;
        /// <summary>
        /// When non-null, this message outranks every other status in RefreshUpdatePanel. It is
        /// cleared at the start of each check, each confirmed download and each ignore, so an old
        /// error never hides a newer result.
        /// </summary>
        private string _updateError;

        /// <summary>
        /// Re-entry guard for RefreshMeAsync: a call made while one is still awaiting the server
        /// returns at once instead of sending a second request.
        /// </summary>
        private bool _busyMe;
        /// <summary>
        /// Static, so every instance of this tab shares one Font object for buttons and key/value
        /// labels.
        /// </summary>
        private static readonly Font _font = new Font("Microsoft YaHei UI", 9f);
        /// <summary>
        /// Background of the update button, used only while RefreshUpdatePanel sees a usable new
        /// version.
        /// </summary>
        private static readonly Color AccentGreen = Color.FromArgb(48, 180, 160);

        public string Title => "我的";

        /// <summary>
        /// Returns the control itself, so the host shows this same instance, with its state, each
        /// time it asks for content.
        /// </summary>
        public Control CreateContent() => this;

        /// <summary>标签页显示时刷新登录状态与更新面板。</summary>
        public void OnTabShown()
        {
            // RefreshState runs first so the right panel is visible from the cache. The network
            // refresh starts only when a session code exists. The panel redraw shows current
            // UpdateState; a background check reports back later through StateChanged.
            try
            {
                RefreshState();
                var cache = GartaNexAuth.LoadSession();
                if (cache != null && !string.IsNullOrEmpty(cache.Code))
                    RefreshMeAsync();
                // 清理旧版本残留 + 后台静默检查更新
                GartaNex.Entry.UpdateFlow.CleanupAndBackgroundCheck();
                RefreshUpdatePanel();
            }
            catch { }
        }

        /// <summary>
        /// Both panels must exist before RefreshState runs, because it sets their Visible flags and
        /// fills their labels.
        /// </summary>
        public GartaNexAccountTab()
        {
            try
            {
                BuildLoginPanel();
                BuildAccountPanel();
                Controls.Add(_accountPanel);
                Controls.Add(_loginPanel);
                RefreshState();

                // 更新面板初始化 + 订阅状态变化（后台线程 → 切 UI）
                RefreshUpdatePanel();
                // StateChanged is a static event, so it holds a reference to this instance;
                // unsubscribing on Disposed stops notifications from reaching a disposed control
                // and stops the event from keeping it alive.
                GartaNex.Entry.UpdateState.StateChanged += OnUpdateStateChanged;
                Disposed += (s, e) =>
                {
                    try { GartaNex.Entry.UpdateState.StateChanged -= OnUpdateStateChanged; } catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Notifications may arrive off the UI thread, so the redraw is posted with BeginInvoke. If
        /// the window handle does not exist yet, the notification is dropped; the constructor and
        /// OnTabShown redraw anyway.
        /// </summary>
        private void OnUpdateStateChanged()
        {
            try
            {
                if (IsDisposed) return;
                if (IsHandleCreated)
                    BeginInvoke(new Action(() => { try { RefreshUpdatePanel(); } catch { } }));
            }
            catch { }
        }

        // ── 登录表单 ─────────────────────────────────────────────────

        private void BuildLoginPanel()
        {
            // Shown only when no usable session is saved; its sole action is the login button.
            _loginPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            var hint = new Label
            {
                Text = "当前未登录",
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular),
                ForeColor = Color.Gray,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _loginPanel.Controls.Add(hint);

            var btnRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 50,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            var btnLogin = new Button { Text = "立即登录", Width = 120, Height = 32, Font = _font };
            btnLogin.Click += (s, e) => DoLogin();

            // FlowLayoutPanel cannot centre its children, so this empty 220-pixel-wide panel
            // pushes the login button away from the left edge.
            btnRow.Controls.Add(new Panel { Width = 220, Height = 1 });
            btnRow.Controls.Add(btnLogin);
            _loginPanel.Controls.Add(btnRow);
        }

        // ── 账号信息表 ───────────────────────────────────────────────

        private void BuildAccountPanel()
        {
            // Holds the account group and the update group, both Dock=Top and AutoSize, so their
            // height follows their rows.
            _accountPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            var group = new GroupBox
            {
                Text = "账号信息",
                Font = _font,
                Dock = DockStyle.Top,
                // 按内容自动撑高，避免最后一行条目被截断。
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 8)
            };

            // Rows are numbered by r: username 0, created 1, subscription expiry 2, account expiry
            // 3, machine code 4, and the source/logout row 5.
            var info = MakeTwoColTable();
            int r = 0;

            _lblUsername = AddInfoRow(info, r++, "用户名");
            _lblCreated = AddInfoRow(info, r++, "开通日期");
            _lblCadExpiry = AddInfoRow(info, r++, "订阅到期");
            _lblAccExpiry = AddInfoRow(info, r++, "账号到期");
            _lblMachineId = AddInfoRow(info, r++, "机器码");

            var sourceRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true
            };
            // Shows where the displayed data came from: local cache, offline cache, or an online
            // refresh time. It is set by FillFromCache, FillFromMe and RefreshMeAsync.
            _lblSource = new Label
            {
                Font = new Font("Microsoft YaHei UI", 8f),
                ForeColor = Color.Gray,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 6, 0, 0)
            };
            _btnLogout = new Button { Text = "退出登录", Width = 90, Height = 26, Font = _font };
            _btnLogout.Click += (s, e) => DoLogout();
            sourceRow.Controls.Add(_lblSource);
            sourceRow.Controls.Add(_btnLogout);
            // The last row spans both columns, so r is not incremented after it.
            info.Controls.Add(sourceRow, 0, r);
            info.SetColumnSpan(sourceRow, 2);

            group.Controls.Add(info);

            // 插件更新 group（复用同一套字号/边距）
            var updGroup = BuildUpdateGroup();

            // 两个 group 都是 Dock=Top，updGroup 最后放到 z-order 的 index 0。
            _accountPanel.Controls.Add(updGroup);
            _accountPanel.Controls.Add(group);
            // Index 0 is the front of the z-order, and WinForms lays out docked controls in
            // reverse z-order, so updGroup is docked last and sits below the account group.
            _accountPanel.Controls.SetChildIndex(updGroup, 0);
        }

        // ── 插件更新 group ────────────────────────────────────────────

        private GroupBox BuildUpdateGroup()
        {
            // Uses the same table layout and paddings as the account group, so the two cards line
            // up.
            var group = new GroupBox
            {
                Text = "插件更新",
                Font = _font,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(3, 3, 3, 8)
            };

            var info = MakeTwoColTable();
            int r = 0;

            // Update table rows: current version 0, status 1, button row 2, notes caption 3, notes
            // text 4, download progress 5.
            _lblCurVersion = AddInfoRow(info, r++, "当前版本");
            _lblUpdateStatus = AddInfoRow(info, r++, "状态");

            // 按钮行：检查更新 / 更新到新版本 / 忽略此版本
            var btnRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                // 按内容自动撑高：按钮行在窄卡片里换行时不被裁掉，
                // 与账号信息表自适应策略一致
                AutoSize = true
            };

            _btnCheckUpdate = new Button { Text = "检查更新", Width = 82, Height = 26, Font = _font };
            _btnCheckUpdate.Click += (s, e) => CheckUpdateAsync();

            // Starts in the same disabled grey "already latest" state that RefreshUpdatePanel's
            // final branch produces, so the first redraw changes nothing unless an update is
            // known.
            _btnDoUpdate = new Button
            {
                Text = "已是最新版本",
                Width = 130,
                Height = 26,
                Font = _font,
                Enabled = false,
                BackColor = Color.FromArgb(224, 224, 224),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnDoUpdate.FlatAppearance.BorderSize = 0;
            _btnDoUpdate.Click += (s, e) => DoUpdateAsync();

            _lnkIgnore = new LinkLabel
            {
                Text = "忽略此版本",
                Font = new Font("Microsoft YaHei UI", 8f),
                AutoSize = true,
                Padding = new Padding(6, 5, 0, 0),
                Visible = false,
                LinkColor = Color.Gray
            };
            // Click, not LinkClicked, so a click anywhere on the label triggers the ignore.
            _lnkIgnore.Click += (s, e) => IgnoreVersion();

            btnRow.Controls.Add(_btnCheckUpdate);
            btnRow.Controls.Add(_btnDoUpdate);
            btnRow.Controls.Add(_lnkIgnore);
            info.Controls.Add(btnRow, 0, r);
            info.SetColumnSpan(btnRow, 2);
            r++;

            // 更新说明（有新版才显示）
            info.Controls.Add(MakeKeyLabel("更新说明"), 0, r);
            r++;
            // Fixed 110-pixel height with AutoEllipsis: long notes are cut off with an ellipsis
            // here, while the confirm dialog in DoUpdateAsync shows them in full.
            _lblUpdateNotes = new Label
            {
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.DimGray,
                Dock = DockStyle.Top,
                Height = 110,
                AutoEllipsis = true,
                Padding = new Padding(0, 2, 0, 2),
                Visible = false
            };
            info.Controls.Add(_lblUpdateNotes, 0, r);
            info.SetColumnSpan(_lblUpdateNotes, 2);
            r++;

            // 下载进度（下载中才显示）：速度文字 + 进度条，Dock=Top 垂直叠放。
            _dlPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Visible = false,
                Padding = new Padding(0, 2, 0, 2)
            };
            // Range 0–100, so ReportDownloadProgress must turn byte counts into a percentage and
            // clamp it to this range.
            _dlProgress = new ProgressBar { Dock = DockStyle.Top, Height = 14, Minimum = 0, Maximum = 100, Value = 0 };
            // 下载速度文字
            _lblDlSpeed = new Label
            {
                Font = new Font("Microsoft YaHei UI", 8f),
                ForeColor = Color.Gray,
                Dock = DockStyle.Top,
                Height = 20,
                AutoEllipsis = true,
                Padding = new Padding(0, 2, 0, 0)
            };
            // The speed label and the bar are both Dock=Top inside the 40-pixel panel, which is
            // visible only between ShowDownloadProgress(true) and ShowDownloadProgress(false).
            _dlPanel.Controls.Add(_lblDlSpeed);
            _dlPanel.Controls.Add(_dlProgress);
            info.Controls.Add(_dlPanel, 0, r);
            info.SetColumnSpan(_dlPanel, 2);

            group.Controls.Add(info);
            return group;
        }

        /// <summary>
        /// Redraws the update section from UpdateState and _updateError. Status priority is: error,
        /// then ready-to-apply, then new version, then up to date. The button and the ignore link
        /// follow the same cases without the error branch.
        /// </summary>
        private void RefreshUpdatePanel()
        {
            try
            {
                _lblCurVersion.Text = "v" + GartaNex.Entry.UpdateState.CurrentVersion;

                // All three conditions are needed. For example, with phase Available, latest 1.2.0
                // and current 1.1.5, CompareVersions is positive and, unless 1.2.0 was ignored,
                // hasNew is true; after IgnoreVersion stores 1.2.0, the same state reads as up to
                // date.
                bool hasNew = GartaNex.Entry.UpdateState.CurrentPhase == GartaNex.Entry.UpdateState.Phase.Available
                              && GartaNex.Entry.UpdateState.CompareVersions(GartaNex.Entry.UpdateState.LatestVersion,
                                  GartaNex.Entry.UpdateState.CurrentVersion) > 0
                              && !string.Equals(GartaNex.Entry.UpdateState.LatestVersion,
                                  GartaNex.Entry.UpdateState.IgnoredVersion, StringComparison.Ordinal);

                if (_updateError != null)
                {
                    _lblUpdateStatus.Text = _updateError;
                    _lblUpdateStatus.ForeColor = Color.Firebrick;
                }
                else if (GartaNex.Entry.UpdateState.CurrentPhase == GartaNex.Entry.UpdateState.Phase.ReadyToApply)
                {
                    _lblUpdateStatus.Text = "v" + GartaNex.Entry.UpdateState.LatestVersion + " 已就绪，重启 CAD 后生效";
                    _lblUpdateStatus.ForeColor = Color.ForestGreen;
                }
                else if (hasNew)
                {
                    _lblUpdateStatus.Text = "发现新版本 v" + GartaNex.Entry.UpdateState.LatestVersion;
                    _lblUpdateStatus.ForeColor = Color.DarkOrange;
                }
                else
                {
                    _lblUpdateStatus.Text = "当前已是最新版本";
                    _lblUpdateStatus.ForeColor = Color.Gray;
                }

                // The notes text is always refreshed but shown only when there is a usable new
                // version and the notes are not blank.
                _lblUpdateNotes.Text = GartaNex.Entry.UpdateState.Notes ?? string.Empty;
                _lblUpdateNotes.Visible = hasNew && !string.IsNullOrWhiteSpace(GartaNex.Entry.UpdateState.Notes);

                // Only the hasNew case enables the button and shows the ignore link;
                // ready-to-apply and up-to-date both leave a disabled grey button.
                if (hasNew)
                {
                    _btnDoUpdate.Text = "更新到 v" + GartaNex.Entry.UpdateState.LatestVersion;
                    _btnDoUpdate.Enabled = true;
                    _btnDoUpdate.BackColor = AccentGreen;
                    _lnkIgnore.Visible = true;
                }
                else if (GartaNex.Entry.UpdateState.CurrentPhase == GartaNex.Entry.UpdateState.Phase.ReadyToApply)
                {
                    _btnDoUpdate.Text = "已就绪，待重启生效";
                    _btnDoUpdate.Enabled = false;
                    _btnDoUpdate.BackColor = Color.FromArgb(224, 224, 224);
                    _lnkIgnore.Visible = false;
                }
                else
                {
                    _btnDoUpdate.Text = "已是最新版本";
                    _btnDoUpdate.Enabled = false;
                    _btnDoUpdate.BackColor = Color.FromArgb(224, 224, 224);
                    _lnkIgnore.Visible = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// async void click handler whose continuations resume on the UI thread, so it can touch
        /// controls after the await. It sets _busyUpdate, shared with DoUpdateAsync, so a second
        /// check or a download cannot start while it runs.
        /// </summary>
        private async void CheckUpdateAsync()
        {
            if (_busyUpdate) return;
            _busyUpdate = true;
            _updateError = null;
            try
            {
                _btnCheckUpdate.Enabled = false;
                _btnCheckUpdate.Text = "检查中…";
                _lblUpdateStatus.Text = "正在检查更新…";
                _lblUpdateStatus.ForeColor = Color.Gray;

                // Each failure status maps to its own _updateError text; statuses not listed fall
                // through to a plain redraw.
                var c = await GartaNex.Entry.UpdateClient.CheckManifest();
                switch (c.Status)
                {
                    case GartaNex.Entry.UpdateClient.CheckStatus.UpToDate:
                        // Written directly, with the check time, rather than through
                        // RefreshUpdatePanel; any later redraw replaces it with the plain
                        // up-to-date text.
                        _lblUpdateStatus.Text = "当前已是最新版本（"
                            + DateTime.Now.ToString("HH:mm") + " 检查）";
                        _lblUpdateStatus.ForeColor = Color.Gray;
                        break;
                    case GartaNex.Entry.UpdateClient.CheckStatus.Available:
                        RefreshUpdatePanel();
                        // 不弹窗：只点亮更新按钮 + 发现新版本提示
                        break;
                    case GartaNex.Entry.UpdateClient.CheckStatus.NetworkError:
                        _updateError = "网络失败，请稍后再试";
                        RefreshUpdatePanel();
                        break;
                    case GartaNex.Entry.UpdateClient.CheckStatus.BadManifest:
                    // A bad manifest and an invalid signature get the same message, and the check
                    // stops there.
                    case GartaNex.Entry.UpdateClient.CheckStatus.InvalidSignature:
                        _updateError = "更新清单校验失败，已中止（防篡改保护）";
                        RefreshUpdatePanel();
                        break;
                    case GartaNex.Entry.UpdateClient.CheckStatus.RateLimited:
                        _updateError = "检查过于频繁，请稍后再试";
                        RefreshUpdatePanel();
                        break;
                    default:
                        RefreshUpdatePanel();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check is shown as a status line built from the exception
                // message, instead of propagating out of the async void handler.
                _updateError = "检查异常：" + ex.Message;
                RefreshUpdatePanel();
            }
            finally
            {
                // Runs on success, failure and exception alike, so the busy flag is always cleared
                // and the check button re-enabled.
                _busyUpdate = false;
                try { _btnCheckUpdate.Enabled = true; _btnCheckUpdate.Text = "检查更新"; } catch { }
            }
        }

        /// <summary>
        /// Checks _busyUpdate but sets it only after the user confirms, so declining the dialog
        /// returns without touching state. The finally block still runs on that early return and
        /// redraws the panel.
        /// </summary>
        private async void DoUpdateAsync()
        {
            if (_busyUpdate) return;
            try
            {
                // ① 询问：显示版本号与更新说明
                string notesPreview = string.IsNullOrWhiteSpace(GartaNex.Entry.UpdateState.Notes)
                    ? "（无更新说明）"
                    : GartaNex.Entry.UpdateState.Notes.Trim();
                // Shows the version and the full trimmed notes, or a placeholder when the notes
                // are blank, and asks for a Yes/No decision before any download.
                DialogResult ask = MessageBox.Show(this,
                    "发现新版本 v" + GartaNex.Entry.UpdateState.LatestVersion + "\n\n"
                    + "更新说明：\n" + notesPreview + "\n\n"
                    + "下载并安装更新包？\n"
                    + "（安装后重启 CAD 生效，不强制重启，不影响当前工作）",
                    "插件更新",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ask != DialogResult.Yes) return;

                _busyUpdate = true;
                _updateError = null;
                _btnDoUpdate.Enabled = false;
                _btnDoUpdate.Text = "下载校验中…";
                _lblUpdateStatus.ForeColor = Color.Gray;

                // 下载阶段显示进度条
                ShowDownloadProgress(true);
                _lblUpdateStatus.Text = "正在下载并校验更新包…";

                // The callback may fire off the UI thread; ReportDownloadProgress marshals each
                // report onto it.
                var r = await GartaNex.Entry.UpdateClient.DownloadAndStage(
                    (got, total, rate) => ReportDownloadProgress(got, total, rate));

                // Every status other than Ok counts as failure. An empty message is replaced
                // with a generic "download failed" text.
                if (r.Status != GartaNex.Entry.UpdateClient.DownloadStatus.Ok)
                {
                    _updateError = string.IsNullOrEmpty(r.Message) ? "下载失败，请稍后再试" : r.Message;
                    ShowDownloadProgress(false);
                    RefreshUpdatePanel();
                    return;
                }

                // 校验通过，进入安装阶段：进度条满格 + "正在安装…" 文字
                try { _dlProgress.Value = 100; _lblDlSpeed.Text = "校验通过，正在安装…"; } catch { }
                // Apply is called synchronously on the UI thread. It returns a pair: Item1 is
                // success, and Item2 is the message used as the error on failure.
                var applied = GartaNex.Entry.UpdateInstaller.Apply();
                ShowDownloadProgress(false);
                if (applied.Item1)
                {
                    // Redraws from UpdateState before the modal confirmation, so the status line
                    // is current while the dialog is open.
                    RefreshUpdatePanel();
                    MessageBox.Show(this,
                        "新版本 v" + GartaNex.Entry.UpdateState.LatestVersion + " 已安装完成。\n\n"
                        + "重启 CAD 后生效——不强制重启，您可以先保存并继续当前工作。",
                        "插件更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // If Item2 is null, no error text is stored and the panel falls back to its
                    // normal status for the current UpdateState.
                    _updateError = applied.Item2;
                    RefreshUpdatePanel();
                }
            }
            catch (Exception ex)
            {
                _updateError = "更新异常：" + ex.Message;
                RefreshUpdatePanel();
            }
            finally
            {
                // Clears the busy flag and redraws once more on every exit path, including a
                // declined dialog, a failed download and an exception.
                _busyUpdate = false;
                try { RefreshUpdatePanel(); } catch { }
            }
        }

        // 忽略此版本：持久化 UpdateState.IgnoredVersion = 当前最新版本号
        // （用户主动点击才触发）。
        private void IgnoreVersion()
        {
            // Marks the current latest version as ignored, so hasNew turns false for it: the
            // button greys out and the link hides until a newer version arrives.
            try
            {
                GartaNex.Entry.UpdateState.IgnoreCurrent();
                _updateError = null;
                RefreshUpdatePanel();
            }
            catch { }
        }

        // ── 下载速度文字 ────────────────────────────────────────────

        // 切换下载进度行的显隐
        private void ShowDownloadProgress(bool show)
        {
            try
            {
                // Showing the panel resets the bar to 0 and shows a connecting text until the
                // first progress report; hiding it leaves the last values in place.
                _dlPanel.Visible = show;
                if (show)
                {
                    _dlProgress.Value = 0;
                    _lblDlSpeed.Text = "连接中…";
                }
            }
            catch { }
        }

        // 跨线程调用 → 切 UI 线程更新。
        // 格式：已下载 / 总大小 + 速度。
        private void ReportDownloadProgress(long got, long total, double rate)
        {
            // Reports that arrive after dispose, or before the handle exists, are dropped.
            try
            {
                if (IsDisposed) return;
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Example: got = 5,242,880 and total = 20,971,520 give pct = 25. A total
                        // of 0 or less gives 0, and got above total is capped at 100.
                        int pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0;
                        _dlProgress.Value = Math.Max(_dlProgress.Minimum, Math.Min(_dlProgress.Maximum, pct));
                        // The rate is cast to long, so fractional bytes per second are dropped
                        // before formatting.
                        _lblDlSpeed.Text = FormatBytes(got) + " / " + FormatBytes(total)
                                           + "　" + FormatBytes((long)rate) + "/s";
                    }
                    catch { }
                }));
            }
            catch { }
        }

        // 字节数 → 人类可读（B / KB / MB）
        private static string FormatBytes(long bytes)
        {
            // Examples: 512 gives "512 B", 1500 gives "1 KB" (1.46 rounded to no decimals), and
            // 3,145,728 gives "3.0 MB". The decimal separator follows the current culture.
            if (bytes < 1024L) return bytes.ToString() + " B";
            if (bytes < 1024L * 1024L) return (bytes / 1024.0).ToString("F0") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("F1") + " MB";
        }

        // ── 布局小工具 ───────────────────────────────────────────────

        private static TableLayoutPanel MakeTwoColTable()
        {
            // The first column is a fixed 96 pixels for key labels, and the second takes all
            // remaining width for values.
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 96f),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        /// <summary>
        /// Gray key label whose vertical padding matches the value labels made by AddInfoRow, so
        /// both columns line up row by row.
        /// </summary>
        private static Label MakeKeyLabel(string text) =>
            new Label
            {
                Text = text,
                Font = _font,
                ForeColor = Color.Gray,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 4, 0, 4)
            };

        /// <summary>
        /// Puts the key in column 0 and an empty value label in column 1 of the given row, and
        /// returns the value label so the caller can fill it later.
        /// </summary>
        private static Label AddInfoRow(TableLayoutPanel info, int row, string key)
        {
            info.Controls.Add(MakeKeyLabel(key), 0, row);
            var val = new Label
            {
                Font = _font,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 4, 0, 4)
            };
            info.Controls.Add(val, 1, row);
            return val;
        }

        // ── 状态刷新 ─────────────────────────────────────────────────

        private void RefreshState()
        {
            // Decides login state purely from the saved session, with no network call: a null
            // session or an empty Code means logged out. Only the logged-in case fills the account
            // labels.
            try
            {
                var cache = GartaNexAuth.LoadSession();
                bool loggedIn = cache != null && !string.IsNullOrEmpty(cache.Code);

                _loginPanel.Visible = !loggedIn;
                _accountPanel.Visible = loggedIn;

                if (!loggedIn) return;

                FillFromCache(cache, false);
            }
            catch { }
        }

        /// <summary>用本地缓存填充账号信息；offlineTag 时标「离线缓存」。</summary>
        private void FillFromCache(TaskRecord cache, bool offlineTag)
        {
            // Cache fields map as used here: Title is the username, CompletedAt the subscription
            // expiry, and ModifiedAt the account expiry, with null shown as permanent. The cache
            // has no creation date, so that row shows a dash.
            try
            {
                if (cache == null) return;
                _lblUsername.Text = cache.Title ?? "—";
                _lblCreated.Text = "—";
                SetCadExpiry(cache.CompletedAt);
                _lblAccExpiry.Text = cache.ModifiedAt.HasValue
                    ? cache.ModifiedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "永久";
                _lblMachineId.Text = TruncateMachineId(SessionStore.GetMachineId());
                // offlineTag is true only when a server refresh failed, which switches the source
                // text to an orange offline notice.
                _lblSource.Text = offlineTag ? "离线缓存（网络失败，显示本地缓存信息）" : "本地缓存";
                _lblSource.ForeColor = offlineTag ? Color.DarkOrange : Color.Gray;
            }
            catch { }
        }

        /// <summary>
        /// Converts all UTC times from the server response to local time. A CreatedAtUtc equal to
        /// DateTime.MinValue is treated as missing.
        /// </summary>
        private void FillFromMe(AlneVia.AuthResult me)
        {
            try
            {
                _lblUsername.Text = string.IsNullOrEmpty(me.Username) ? "—" : me.Username;
                _lblCreated.Text = me.CreatedAtUtc > DateTime.MinValue
                    ? me.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd") : "—";
                SetCadExpiry(me.CadExpiresAtUtc);
                _lblAccExpiry.Text = me.AccountExpiresAtUtc.HasValue
                    ? me.AccountExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "永久";
                _lblMachineId.Text = TruncateMachineId(SessionStore.GetMachineId());
                _lblSource.Text = "在线（" + DateTime.Now.ToString("HH:mm:ss") + " 刷新）";
                _lblSource.ForeColor = Color.Gray;
            }
            catch { }
        }

        // null ⇒ 未开通；>now ⇒ 绿色 yyyy-MM-dd；已过期 ⇒ 红
        private void SetCadExpiry(DateTime? cadExpiryUtc)
        {
            // With no value, the row shows "not activated" in red. Otherwise the comparison with
            // UtcNow happens before local conversion: an expiry later than now is green, an
            // earlier one red.
            if (!cadExpiryUtc.HasValue)
            {
                _lblCadExpiry.Text = "未开通";
                _lblCadExpiry.ForeColor = Color.Firebrick;
                return;
            }
            bool active = cadExpiryUtc.Value > DateTime.UtcNow;
            _lblCadExpiry.Text = cadExpiryUtc.Value.ToLocalTime().ToString("yyyy-MM-dd");
            _lblCadExpiry.ForeColor = active ? Color.FromArgb(0, 128, 64) : Color.Firebrick;
        }

        // 机器码较长，超过阈值截断显示 xxxxxxxx…，避免撑宽 UI
        private static string TruncateMachineId(string machineId)
        {
            // Null or empty gives a dash. Ids of up to 12 characters are shown whole; a
            // 16-character id becomes its first 8 characters plus "…".
            if (string.IsNullOrEmpty(machineId)) return "—";
            return machineId.Length <= 12 ? machineId : machineId.Substring(0, 8) + "…";
        }

        // ── 操作 ─────────────────────────────────────────────────────

        private void DoLogin()
        {
            try
            {
                // After the login call returns, the panels are rebuilt from the saved session. A
                // cancelled or failed login therefore leaves the login panel, and only a session
                // with a code triggers the server refresh.
                GartaNexAuth.LoginInteractive();
                RefreshState();

                var cache = GartaNexAuth.LoadSession();
                if (cache != null && !string.IsNullOrEmpty(cache.Code))
                    RefreshMeAsync();
            }
            catch { }
        }

        private void DoLogout()
        {
            try
            {
                // Logout happens only after the user answers Yes; any other answer leaves the
                // session and panels unchanged.
                DialogResult r = MessageBox.Show(
                    this, "退出登录后，野猪CAD 将停止工作，确定退出？", "退出登录",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;

                GartaNexAuth.Logout();
                // RefreshState reloads the session after Logout, so the login panel appears once
                // the session no longer has a code.
                RefreshState();
            }
            catch { }
        }

        /// <summary>有凭据时后台请求账号信息刷新；网络失败显示离线缓存，凭据失效则退出登录。</summary>
        private async void RefreshMeAsync()
        {
            // Reloads the session itself, since callers checked it earlier and it may have
            // changed; a missing code just re-syncs the panels.
            if (_busyMe) return;
            _busyMe = true;
            try
            {
                var cache = GartaNexAuth.LoadSession();
                if (cache == null || string.IsNullOrEmpty(cache.Code))
                {
                    RefreshState();
                    return;
                }

                // The service address is cache.Description when it is not blank, otherwise
                // SessionStore.BaseUrl, and the request also sends the current machine id.
                _lblSource.Text = "刷新中…";
                _lblSource.ForeColor = Color.Gray;

                // 服务地址：缓存优先，缺省用 SessionStore.BaseUrl。
                AlneVia.AuthResult me = await AuthClient.GetAccountInfoAsync(
                    string.IsNullOrWhiteSpace(cache.Description) ? SessionStore.BaseUrl : cache.Description,
                    cache.Code, SessionStore.GetMachineId());

                // Three outcomes: Ok fills the table from the server, NetworkError shows the
                // cached data marked offline, and every other status logs out and switches to the
                // login panel.
                if (me.Status == AlneVia.AuthStatus.Ok)
                    FillFromMe(me);
                else if (me.Status == AlneVia.AuthStatus.NetworkError)
                    FillFromCache(cache, true);
                else
                {
                    GartaNexAuth.Logout();
                    RefreshState();
                }
            }
            catch
            {
                // On an exception the cached data is shown marked offline; if the session is gone
                // by then, FillFromCache returns early on null.
                try { FillFromCache(GartaNexAuth.LoadSession(), true); }
                catch { }
            }
            finally
            {
                // Cleared on every path, so the next tab show or login can start a new refresh.
                _busyMe = false;
            }
        }
    }
}
