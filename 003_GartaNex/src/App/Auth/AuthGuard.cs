using System;
using System.Threading.Tasks;
using AntiDebug;
using AlneVia;
using DR = System.Windows.Forms.DialogResult;
using WF = System.Windows.Forms;

namespace App.Auth
{
    // 入口：仅对调用方暴露 EnsureAuthorized，其余在内部实现。
    public static class AuthGuard
    {
        /// <summary>
        /// Returns true only when a cached session passes every check or the user signs in; the
        /// catch block below can still allow an already-loaded session that is within offline
        /// grace.
        /// </summary>
        public static bool EnsureAuthorized(WF.IWin32Window owner)
        {
            TaskRecord session = null;
            var authorized = false;
            try
            {
                if (AntiReverse.IsTripped)
                {
                    SessionStore.LogMessage("反逆向门禁：Compromised 标志已置位，拒绝授权功能");
                    authorized = false;
                    return authorized;
                }

                // Loaded outside the checks so the catch block can still evaluate offline grace
                // for whatever session was read before the exception.
                session = SessionStore.LoadSession();

                // An expired account is only logged, so it falls through to the login dialog,
                // which is prefilled with the cached title and description.
                if (session != null && SessionStore.IsTokenValid(session))
                {
                    if (!SessionStore.IsAccountActive(session))
                    {
                        SessionStore.LogMessage("缓存账号已到期（" + session.Title + "），按未登录处理");
                    }
                    else if (NativeAuthenticator.IsAuthorized(session) && ValidateKickStatus(session))
                    {
                        authorized = true;
                        return authorized;
                    }
                }

                // 没有有效缓存 → 强制弹登录框（独立 LoginForm 模式）
                using (var form = new LoginForm(session?.Title, session?.Description))
                {
                    // 有 Owner 时以其为父窗口显示
                    var dialogResult = (owner == null ? form.ShowDialog() : form.ShowDialog(owner));

                    if (dialogResult == DR.OK && form.Result != null)
                    {
                        SessionStore.SaveSession(form.Result);
                        SessionStore.LogMessage("按需登录成功：" + form.Result.Title);
                        authorized = true;
                        return authorized;
                    }
                }

                // Reached for Cancel and also for OK with a null form.Result; both are treated as
                // a refusal.
                SessionStore.LogMessage("用户取消按需登录");
                authorized = false;
            }
            catch (Exception ex)
            {
                // 内部异常按离线宽限逻辑处理：已加载的缓存会话仍在宽限内则放行，否则拒绝
                authorized = IsWithinOfflineGrace(session);
                SessionStore.LogMessage("AuthGate 未捕获异常（" + (authorized ? "离线宽限内放行" : "拒绝") + "）：" + ex?.ToString());
            }

            return authorized;
        }

        /// <summary>
        /// Returns false for a null session or any exception, so a failing grace check never grants
        /// access.
        /// </summary>
        private static bool IsWithinOfflineGrace(TaskRecord session)
        {
            try
            {
                NativeAuthenticator.AuthFlags flags;
                return session != null
                    && NativeAuthenticator.IsEvaluationOk(session, out flags)
                    && (flags & NativeAuthenticator.AuthFlags.OfflineGrace) != 0;
            }
            catch
            {
                return false;
            }
        }

        // 网络失败多半是临时波动，在离线宽限内按上次凭据放行，
        // 让 AutoCAD 不因一次网络抖动就被强制重新登录。
        internal static bool ValidateKickStatus(TaskRecord session)
        {
            // 踢人生效：
            //   • 本地评估通过且检查仍新鲜 → 缓存 Hit，直接放行
            //   • Status == Ok        → 会话仍有效（verify 通过）
            //   • 已被踢（服务端拒绝）→ 清空缓存返回 false
            //   • 网络失败/超时/异常  → 放宽：只要仍在离线宽限内，就按本地
            //     凭据继续放行（离线宽限）；超出后才返回 false
            var passed = false;

            try
            {
                if (session == null)
                {
                    return passed;
                }

                NativeAuthenticator.AuthFlags flags;
                var evaluationOk = NativeAuthenticator.IsEvaluationOk(session, out flags);

                // KickFresh together with a passing local evaluation skips the network round trip
                // entirely.
                if (evaluationOk && (flags & NativeAuthenticator.AuthFlags.KickFresh) != 0)
                {
                    passed = true;
                    return passed;
                }

                AlneVia.AuthResult result;
                // A non-blank Description is used as the server address; otherwise the shared
                // BaseUrl is used. StartSilentVerify picks the server the same way.
                if (string.IsNullOrWhiteSpace(session.Description) is false)
                {
                    result = VerifyAccount(session.Description, session.Code);
                }
                else
                {
                    result = VerifyAccount(SessionStore.BaseUrl, session.Code);
                }

                // Only Ok refreshes the cache; NetworkError may fall back to grace, and every
                // other status counts as a server rejection.
                if (result.Status == AuthStatus.Ok)
                {
                    StoreAuthResult(session.Code, result);
                    passed = true;
                    SessionStore.LogMessage("踢人检查 verify 成功，放行：" + session.Title);
                }
                else if (result.Status == AuthStatus.NetworkError)
                {
                    // Reuses the flags computed before the network call, so grace reflects the
                    // state before this verify.
                    if (evaluationOk && (flags & NativeAuthenticator.AuthFlags.OfflineGrace) != 0)
                    {
                        passed = true;
                        SessionStore.LogMessage(
                            "踢人检查网络失败，离线宽限内放行（距上次验证 "
                            + (DateTime.UtcNow - session.StartedAt).TotalHours.ToString("0.0")
                            + " h）"
                        );
                    }
                    else
                    {
                        passed = false;
                        SessionStore.LogMessage("踢人检查网络失败且已超出离线宽限（72h），要求重新登录");
                    }
                }
                else
                {
                    // Any status other than Ok or NetworkError is taken as a kick, so the cache is
                    // invalidated before returning false.
                    SessionStore.RaiseInvalidated();
                    passed = false;
                    SessionStore.LogMessage(
                        "踢人生效：服务端拒绝（"
                        + result.Status.ToString()
                        + " "
                        + result.ErrorMessage
                        + "），缓存已清除："
                        + session.Title
                    );
                }
            }
            catch (Exception ex)
            {
                // Mirrors the NetworkError branch: an unexpected exception is treated as a network
                // failure and decided by offline grace.
                NativeAuthenticator.AuthFlags graceFlags;
                passed = session != null
                    && NativeAuthenticator.IsEvaluationOk(session, out graceFlags)
                    && (graceFlags & NativeAuthenticator.AuthFlags.OfflineGrace) != 0;
                SessionStore.LogMessage("踢人检查异常（按网络失败宽限逻辑处理）：" + ex.Message);
            }

            return passed;
        }

        internal static AlneVia.AuthResult VerifyAccount(string server, string token)
        {
            try
            {
                // Blocks on the async call; ConfigureAwait(false) keeps the continuation off the
                // captured UI context, which would otherwise deadlock when this is called from the
                // UI thread.
                var awaitable = AuthClient.LoginWithTokenAsync(server, token, SessionStore.GetMachineId()).ConfigureAwait(continueOnCapturedContext: false);
                return awaitable.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout, is reported as NetworkError so the callers
                // apply offline grace rather than a kick.
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
        }

        // 把做一次 verify 的副作用（更新缓存）收敛到一处；既供门禁踢人检查也供后台静默 verify 复用。
        internal static void StoreAuthResult(string token, AlneVia.AuthResult result)
        {
            try
            {
                // 没有缓存或缓存已换号 → 不覆盖
                var session = SessionStore.LoadSession();
                // The token is compared with the freshly loaded session, so a result for an older
                // token never overwrites a session that has since been replaced.
                if (session == null || session.Code != token)
                {
                    return;
                }

                // An empty token, username or MinValue expiry in the result leaves the cached
                // value unchanged.
                if (string.IsNullOrEmpty(result.Token) is false)
                {
                    session.Code = result.Token;
                }

                // 有时效 → 更新本地记录的截止时间
                if (result.ExpiresAtUtc > DateTime.MinValue)
                {
                    session.CreatedAt = result.ExpiresAtUtc;
                }

                if (string.IsNullOrEmpty(result.Username) is false)
                {
                    session.Title = result.Username;
                }

                // 账号到期时间：叠加到缓存里（每次 verify 成功都刷新，保证续期后本地缓存即时生效）
                session.ModifiedAt = result.AccountExpiresAtUtc;

                // 本次验证成功 → 刷新离线宽限计时起点
                session.StartedAt = DateTime.UtcNow;

                // StartedAt was just reset to now, which restarts the offline grace window
                // measured in the NetworkError log.
                SessionStore.SaveSession(session);
            }
            catch
            {
            }
        }

        // 后台静默 verify：用当前缓存的 Token 重新向服务端确认，
        // 成功 → 刷新缓存内 Token / Exp
        // 服务端拒绝 → 清除本地缓存；网络失败 → 不碰缓存
        // 异步处理，不阻塞UI线程
        internal static void StartSilentVerify(TaskRecord session)
        {
            try
            {
                var context = new AuthGuard.SilentVerifyContext();
                // The values are copied into the context now so the background task does not read
                // the session later; a null session throws here and is swallowed, so nothing is
                // started.
                context.server = (string.IsNullOrWhiteSpace(session.Description) ? SessionStore.BaseUrl : session.Description);
                context.token = session.Code;
                context.machineId = SessionStore.GetMachineId();
                // Fire-and-forget: the task is not awaited, and RunSilentVerifyAsync catches its
                // own exceptions.
                Task.Run(context.RunSilentVerifyAsync);
            }
            catch
            {
            }
        }

        /// <summary>后台静默 verify —— fire-and-forget，永不抛异常影响主流程。</summary>
        private sealed class SilentVerifyContext
        {
            public string server;

            public string token;

            public string machineId;

            internal async Task RunSilentVerifyAsync()
            {
                try
                {
                    var result = await AuthClient.LoginWithTokenAsync(server, token, machineId).ConfigureAwait(continueOnCapturedContext: false);
                    if (result.Status == AlneVia.AuthStatus.Ok)
                    {
                        // Passing the token captured at start means the cache is updated only if
                        // it still holds that token.
                        AuthGuard.StoreAuthResult(token, result);
                        SessionStore.LogMessage("后台静默 verify 成功");
                    }
                    else if (result.Status != AlneVia.AuthStatus.NetworkError)
                    {
                        // 服务端拒绝（被顶号/过期/吊销）→ 清除缓存，踢人
                        SessionStore.RaiseInvalidated();
                        SessionStore.LogMessage(
                            "踢人生效（后台 verify）：服务端拒绝（"
                            + result.Status.ToString()
                            + " "
                            + result.ErrorMessage
                            + "），缓存已清除"
                        );
                    }
                    else
                    {
                        // 网络类失败：不碰缓存（踢人检查 + 离线宽限负责判断和恢复）
                        SessionStore.LogMessage("后台静默 verify 未通过：" + result.Status.ToString() + " " + result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    SessionStore.LogMessage("后台静默 verify 异常：" + ex.Message);
                }
            }
        }
    }
}
