using System;
using System.Runtime.CompilerServices;
using System.Threading;
using AntiDebug;
using App.Auth;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GartaNex.Entry.Services
{
    /// <summary>
    /// AutoCAD 侧的授权入口：命令门禁、配置页的登录/退出，以及命令启动后的后台授权哨兵。
    /// 判断全部交给 AuthGuard / SessionStore，本类只负责接线。
    /// </summary>
    public static class GartaNexAuth
    {
        private static int _sentryStarted;
        private static Timer _sentryTimer;

        /// <summary>
        /// SessionStore's static constructor runs the integrity bootstrap (SecureBootstrap), which
        /// may trip AntiReverse; it must have run before the gate reads that flag.
        /// </summary>
        public static void EnsureReady()
        {
            RuntimeHelpers.RunClassConstructor(typeof(SessionStore).TypeHandle);
        }

        /// <summary>命令门禁：以 AutoCAD 主窗口为父窗口走 AuthGuard（缓存会话 → 登录框）。</summary>
        public static bool EnsureAuthorized()
        {
            EnsureReady();
            return AuthGuard.EnsureAuthorized(AcApplication.MainWindow);
        }

        public static TaskRecord LoadSession()
        {
            return SessionStore.LoadSession();
        }

        /// <summary>
        /// “立即登录”：与门禁同一路径。没有可用缓存时弹 LoginForm，点确定且登录成功后由 AuthGuard
        /// 保存会话；已有可用会话则不再弹框。
        /// </summary>
        public static void LoginInteractive()
        {
            EnsureAuthorized();
        }

        /// <summary>
        /// 退出登录：有会话时通知服务端注销（不等待结果），随后清除本地缓存并广播 SessionInvalidated。
        /// </summary>
        public static void Logout()
        {
            try
            {
                var session = SessionStore.LoadSession();
                if (session != null && !string.IsNullOrEmpty(session.Code))
                {
                    string server = string.IsNullOrWhiteSpace(session.Description) ? SessionStore.BaseUrl : session.Description;
                    // LogoutAsync never throws; the local session is cleared whatever the server says.
                    _ = AuthClient.LogoutAsync(server, session.Code);
                }
            }
            catch { }
            SessionStore.RaiseInvalidated();
        }

        /// <summary>
        /// 后台授权哨兵（每进程一次）：立即并按 SessionStore.VerifyInterval 周期对缓存会话做静默
        /// verify；没有缓存会话时不发请求。会话失效（被踢/退出）时在命令行提示一行。
        /// </summary>
        public static void StartSentry()
        {
            if (Interlocked.Exchange(ref _sentryStarted, 1) != 0) return;
            try
            {
                SessionStore.SessionInvalidated += OnSessionInvalidated;
                _sentryTimer = new Timer(_ =>
                {
                    var session = SessionStore.LoadSession();
                    if (session != null) AuthGuard.StartSilentVerify(session);
                }, null, TimeSpan.Zero, SessionStore.VerifyInterval);
            }
            catch { }
        }

        // 缓存已被清除；下一次受保护的命令会经门禁重新要求登录，这里只告知用户。
        private static void OnSessionInvalidated()
        {
            UpdateFlow.NotifyOnIdle("\n[野猪CAD] 登录已失效或已退出，再次使用野猪CAD 功能需重新登录。");
        }
    }
}
