/*
 * Checks for, downloads and installs plugin updates inside AutoCAD, along two paths. The menu path
 * runs on the UI thread, guarded by _busy. It loads UpdateState, waits for the manifest check,
 * shows one message per status and, if the user agrees, hands over to DownloadDialog. The dialog
 * downloads on a pool thread, marshals progress back to the UI and polls for completion with a
 * WinForms timer, so installing and message boxes stay on the UI thread. The background path runs
 * once per session and reports only through NotifyOnIdle, which defers writing to the command line
 * until AutoCAD's next Idle event.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace GartaNex.Entry
{
    /// <summary>
    /// 自动更新流程：
    ///  - BACKGROUND：插件加载后的启动检查只提示、不下载、不打断用户；
    ///  - MANUAL：菜单「检查更新」/命令 WBCADUPDATE 的用户主动检查，可见提示。
    /// </summary>
    internal static class UpdateFlow
    {
        /// <summary>
        /// Set while an interactive check or download is running. Once the download dialog has
        /// started, the finally block leaves it set and only OnDownloadFinished clears it, so a
        /// second menu call during a download gets the "please wait" box.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Latched by the first KickBackgroundCheckOnce call; later calls in the same session
        /// return without starting another check.
        /// </summary>
        private static bool _bgChecked;

        /// <summary>菜单回调：检查更新，确认后弹出下载进度卡执行 download→apply。</summary>
        internal static void RunInteractive()
        {
            try
            {
                // Cleanup runs before the busy test, and its exceptions are swallowed so a cleanup
                // failure never blocks the check.
                UpdateInstaller.CleanupOnStartup();
            }
            catch { }

            if (_busy)
            {
                MessageBox.Show("正在检查或下载更新，请稍候…", "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _busy = true;
            bool dialogStarted = false;

            try
            {
                // Refreshes the persisted state before CurrentPhase is read. The messages below
                // take the versions, notes and size from UpdateState, not from the check result.
                UpdateState.Load();

                // An installed update waiting for a restart ends the call without a new check;
                // finally then clears _busy because no dialog was started.
                if (UpdateState.CurrentPhase == UpdateState.Phase.ReadyToApply)
                {
                    MessageBox.Show("新版本 " + UpdateState.LatestVersion + " 已安装完毕。\n\n请关闭并重新打开 AutoCAD，更新即可生效。",
                        "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The check runs on a pool thread and is then waited on synchronously, so the UI
                // thread blocks until the manifest returns; awaiting directly on the AutoCAD UI
                // thread could deadlock on its synchronization context.
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the catch below shows the real message.
                var status = Task.Run(() => UpdateClient.CheckManifest()).GetAwaiter().GetResult().Status;

                string msg = null;
                // Of the listed statuses, only Available goes on to the download prompt; each
                // other one shows its own box and returns.
                switch (status)
                {
                    case UpdateClient.CheckStatus.UpToDate:
                        MessageBox.Show("当前已是最新版本（" + UpdateState.CurrentVersion + "）。",
                            "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    case UpdateClient.CheckStatus.Available:
                        msg = "发现新版本 " + UpdateState.LatestVersion + "（当前版本 " + UpdateState.CurrentVersion + "）";
                        break;
                    case UpdateClient.CheckStatus.NetworkError:
                        MessageBox.Show("无法连接更新服务器，请检查网络后稍后再试。",
                            "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    case UpdateClient.CheckStatus.BadManifest:
                        MessageBox.Show("更新清单异常，请稍后再试或联系野猪客服。",
                            "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    case UpdateClient.CheckStatus.InvalidSignature:
                        MessageBox.Show("更新清单签名校验失败，已中止（防篡改保护）。",
                            "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    case UpdateClient.CheckStatus.RateLimited:
                        MessageBox.Show("检查更新过于频繁，请稍后再试。",
                            "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                }

                if (!string.IsNullOrWhiteSpace(UpdateState.Notes))
                    msg += "\n\n更新内容：\n" + UpdateState.Notes;
                // Size is in bytes: 5242880 / 1048576.0 = 5.0, shown with one decimal as "5.0 MB".
                msg += "\n\n更新包约 " + (UpdateState.Size / 1048576.0).ToString("F1") + " MB，是否立即下载安装？\n（安装后需重启 CAD 生效）";
                // Any answer other than Yes returns here, and finally clears _busy.
                if (MessageBox.Show(msg, "野猪CAD 更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // 下载进度卡
                var dlg = new DownloadDialog();
                // From here the dialog owns _busy: finally leaves it set, and the dialog's Poll
                // clears it through OnDownloadFinished.
                dialogStarted = true;
                dlg.Begin();
                // 对话框由其自管（完成或失败时 Close）
                return;
            }
            catch (Exception ex)
            {
                // The error box is guarded too, so nothing thrown here escapes the menu callback.
                try
                {
                    MessageBox.Show("检查更新失败：" + ex.Message, "野猪CAD 更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
            }
            finally
            {
                if (!dialogStarted)
                    _busy = false;
            }
        }

        /// <summary>启动后台自动检查（一个会话只做一次）。</summary>
        internal static void CleanupAndBackgroundCheck()
        {
            try { UpdateInstaller.CleanupOnStartup(); } catch { }
            KickBackgroundCheckOnce();
        }

        internal static void KickBackgroundCheckOnce()
        {
            if (_bgChecked) return;
            _bgChecked = true;
            // The task is not awaited; BackgroundCheckAsync catches its own exceptions.
            Task.Run(BackgroundCheckAsync);
        }

        /// <summary>
        /// 启动检查：后台线程查 manifest。
        /// 只向命令行推送一行提示，不下载、不打断。
        /// </summary>
        private static async Task BackgroundCheckAsync()
        {
            try
            {
                UpdateState.Load();

                // 若已有安装好待生效的更新，提示重启
                if (UpdateState.CurrentPhase == UpdateState.Phase.ReadyToApply)
                {
                    // Execution still continues to the manifest check afterwards, so this line and
                    // an "available" line can both be queued.
                    NotifyOnIdle("\n[野猪CAD] 新版本 " + UpdateState.LatestVersion + " 已就绪，重启 CAD 后生效。");
                }

                // ConfigureAwait(false) keeps the continuation off AutoCAD's UI context. The
                // editor is touched only later, through NotifyOnIdle on the Idle event.
                var res = await UpdateClient.CheckManifest().ConfigureAwait(false);
                if (res.Status == UpdateClient.CheckStatus.Available)
                {
                    NotifyOnIdle("\n[野猪CAD] 发现新版本 " + UpdateState.LatestVersion + "：菜单「野猪CAD → 检查更新」或输入 WBCADUPDATE 可一键更新。");
                }
                // 网络失败/签名问题/限流 默认静默（离线场景友好；详见失败原因可在菜单主动检查）
            }
            catch { }
        }

        private static void OnDownloadFinished()
        {
            _busy = false;
        }

        /// <summary>
        /// handler is declared as null first so the lambda can refer to itself and unsubscribe on
        /// the first Idle. The message is therefore written once, or dropped if no document is
        /// active at that moment.
        /// </summary>
        internal static void NotifyOnIdle(string msg)
        {
            try
            {
                EventHandler handler = null;
                handler = (s, e) =>
                {
                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc != null) doc.Editor.WriteMessage(msg);
                    }
                    catch { }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
            }
            catch { }
        }

        /// <summary>
        /// 下载进度卡。
        /// ProgressBar + 文本（真实进度、人性化措辞）。进度回调经 BeginInvoke 回 UI 线程。
        /// </summary>
        private sealed class DownloadDialog : Form
        {
            private readonly ProgressBar _bar = new ProgressBar();
            private readonly Label _label = new Label();
            /// <summary>
            /// A WinForms timer, so Poll runs on the UI thread, where Apply and the message boxes
            /// run.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
            /// <summary>
            /// Null until Begin starts the download; Poll treats null as not finished.
            /// </summary>
            private Task<UpdateClient.DownloadResult> _task;

            internal DownloadDialog()
            {
                Text = "野猪CAD 在线更新";
                Width = 480; Height = 150;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = false; MinimizeBox = false; ControlBox = false;
                TopMost = true;

                _bar.SetBounds(16, 16, 428, 23);
                // Stays in Marquee mode until a progress report with a known total switches it to
                // Continuous.
                _bar.Style = ProgressBarStyle.Marquee;
                _label.SetBounds(16, 50, 428, 20);
                _label.Text = "正在连接更新服务器…";

                Controls.Add(_bar);
                Controls.Add(_label);

                _timer.Interval = 200;
                _timer.Tick += Poll;
            }

            internal void Begin()
            {
                // Show is non-modal, so Begin and RunInteractive return at once. The window handle
                // exists before the task starts, so OnProgress can call BeginInvoke.
                Show();
                _task = Task.Run(() => UpdateClient.DownloadAndStage(OnProgress));
                _timer.Start();
            }

            /// <summary>
            /// Called on the download thread, so the UI update is posted with BeginInvoke. For
            /// example, got = 2621440 and total = 10485760 give p = 25 and the text "2.5 / 10.0
            /// MB", and rate = 51200 shows as 50 KB/s. With total 0, the bar stays in Marquee mode
            /// while the label still updates.
            /// </summary>
            private void OnProgress(long got, long total, double rate)
            {
                try
                {
                    if (this.IsDisposed) return;
                    this.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            if (total > 0)
                            {
                                var p = (int)(got * 100L / total);
                                if (_bar.Style != ProgressBarStyle.Continuous)
                                    _bar.Style = ProgressBarStyle.Continuous;
                                // The clamp keeps Value within the bar's default 0–100 range.
                                _bar.Value = Math.Min(100, Math.Max(0, p));
                            }
                            _label.Text = string.Format("正在下载：{0:F1} / {1:F1} MB（{2:F0} KB/s）",
                                got / 1048576.0, total / 1048576.0, rate / 1024.0);
                        }
                        catch { }
                    }));
                }
                catch { }
            }

            private void Poll(object sender, EventArgs e)
            {
                if (_task == null || !_task.IsCompleted) return;
                // Stopped first, because the message boxes below pump messages and Tick would
                // otherwise run Poll again.
                _timer.Stop();
                UpdateClient.DownloadResult r;
                // Result wraps task exceptions in an AggregateException; any such exception is
                // reported as a NetworkError carrying its message.
                try { r = _task.Result; }
                catch (Exception ex) { r = new UpdateClient.DownloadResult { Status = UpdateClient.DownloadStatus.NetworkError, Message = ex.Message }; }

                if (r.Status != UpdateClient.DownloadStatus.Ok)
                {
                    UpdateFlow.OnDownloadFinished();
                    CloseDialog();
                    MessageBox.Show("更新下载失败：" + r.Message, "野猪CAD 更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _label.Text = "下载完成，正在安装…";
                // Apply runs synchronously on the UI thread, so the new label is painted now,
                // before the thread blocks.
                try { this.Refresh(); } catch { }

                // Item1 tells whether the install succeeded; Item2 is the text shown to the user
                // either way.
                var applied = UpdateInstaller.Apply();
                UpdateFlow.OnDownloadFinished();
                CloseDialog();
                if (applied.Item1)
                {
                    MessageBox.Show(applied.Item2 + "\n\n请关闭并重新打开 AutoCAD，更新即可生效。",
                        "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(applied.Item2, "野猪CAD 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            private void CloseDialog()
            {
                // Close and Dispose are guarded separately, so a failure in one still lets the
                // other run.
                try { Close(); } catch { }
                try { Dispose(); } catch { }
            }
        }
    }
}
