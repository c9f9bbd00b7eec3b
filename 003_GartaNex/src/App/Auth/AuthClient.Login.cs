/*
 * Sends a login request to the server's /api/auth/login endpoint and turns the reply into an
 * AlneVia.AuthResult. LoginAsync only reorders its arguments for LoginInternalAsync. That method
 * posts the body through PostJsonAsync, reads the reply with ReadResponseAsync, and checks the
 * response signature before it looks at the status code. It also checks the token's signature
 * before it reads any other fields. Any exception inside the request becomes a NetworkError
 * result, so callers get a result instead of a throw.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace App.Auth
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> LoginAsync(string serverUrl, string username, string password, string machineId)
        {
            return await LoginInternalAsync(username, password, machineId, serverUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// 发起登录认证请求
        /// </summary>
        private static async Task<AlneVia.AuthResult> LoginInternalAsync(string username, string password, string machineId, string serverUrl)
        {
            try
            {
                // Null arguments are sent as empty strings, so the body always carries all four
                // keys.
                var body = new Dictionary<string, object>
                {
                    { "username", username ?? string.Empty },
                    { "password", password ?? string.Empty },
                    { "machineId", machineId ?? string.Empty },
                    { "machineFp", AntiDebug.SessionStore.GetBoardSerial() }
                };

                using (HttpResponseMessage response = await PostJsonAsync(serverUrl, "/api/auth/login", body).ConfigureAwait(false))
                {
                    var json = await ReadResponseAsync(response).ConfigureAwait(false);

                    // This check runs before the status check, so even error replies must pass it.
                    // Failure gives the same generic network message as a bad token signature
                    // below.
                    if (!VerifyResponseSignature(response, json))
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");

                    // Non-200 replies, such as 401, are passed to ParseAuthResult with the numeric
                    // status code and raw JSON.
                    if (response.StatusCode != HttpStatusCode.OK)
                        return ParseAuthResult((int)response.StatusCode, json);

                    Dictionary<string, object> parsed = ParseJson(json);
                    if (parsed == null)
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "服务器响应无法解析");

                    string token = GetString(parsed, "token");
                    if (string.IsNullOrEmpty(token))
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "服务器响应缺少 token");

                    if (!VerifySignature(token))
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");

                    // The top-level expiresAt is kept apart from the nested user.expiresAt, which
                    // becomes rhinoExp.
                    DateTime expiresAt = GetDateTime(parsed, "expiresAt");
                    // If the reply has no non-empty user.username, the name that was typed in is
                    // kept.
                    string user = username;
                    DateTime? rhinoExp = null;
                    DateTime? cadExp = null;

                    object userValue;
                    if (parsed.TryGetValue("user", out userValue))
                    {
                        var userInfo = userValue as Dictionary<string, object>;
                        if (userInfo != null)
                        {
                            string name = GetString(userInfo, "username");
                            if (!string.IsNullOrEmpty(name)) user = name;

                            // A missing or null key leaves the expiry null. A parsed value not
                            // later than DateTime.MinValue is also treated as absent.
                            if (userInfo.ContainsKey("expiresAt") && userInfo["expiresAt"] != null)
                            {
                                var rexp = GetDateTime(userInfo, "expiresAt");
                                if (rexp > DateTime.MinValue) rhinoExp = rexp;
                            }

                            if (userInfo.ContainsKey("cadExpiresAt") && userInfo["cadExpiresAt"] != null)
                            {
                                var cexp = GetDateTime(userInfo, "cadExpiresAt");
                                if (cexp > DateTime.MinValue) cadExp = cexp;
                            }
                        }
                    }

                    AlneVia.AuthResult res = AlneVia.AuthResult.Ok(token, expiresAt, user, rhinoExp);
                    // Ok takes only the Rhino expiry, so the CAD expiry is set on the result
                    // afterwards.
                    res.CadExpiresAtUtc = cadExp;
                    return res;
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to the message the user sees.
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
        }
    }
}
