/*
 * Checks a saved login token against the server's verify endpoint and turns the reply into an
 * AuthResult. It posts the token, the machine id and a machine fingerprint, then rejects any reply
 * whose signature check fails before it looks at the status code. A 200 reply with valid set to
 * true gives a success carrying the username, expiry dates and any verified replacement token. A
 * 401 becomes either a kicked-off or an expired-session failure, and other statuses go to
 * BuildAuthResult. Any exception becomes a NetworkError result carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;

namespace Authentication
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> VerifyTokenAsync(string token, string machineId, string serverUrl)
        {
            try
            {
                // A null token or machineId is sent as an empty string, so the body always carries
                // both keys.
                var body = new Dictionary<string, object>
                {
                    { "token", token ?? string.Empty },
                    { "machineId", machineId ?? string.Empty },
                    { "machineFp", f.MachineFingerprint.kj() }
                };
                var request = PostJsonAsync(serverUrl, "/api/auth/verify", body).ConfigureAwait(false);
                using (HttpResponseMessage response = await request)
                {
                    string text = await ReadResponseAsync(response).ConfigureAwait(false);
                    AlneVia.AuthResult result;
                    // The signature check comes before the status check, so even a 401 with a bad
                    // signature is reported as a network error rather than a credentials failure.
                    if (!VerifyResponseSignature(response, text))
                    {
                        result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var json = ParseJson(text);
                        object userValue = null;
                        // Success needs parseable JSON, a true "valid" flag and a "user" key; if
                        // any of these is missing, the reply falls through to the expired-session
                        // failure.
                        if (json != null && GetBool(json, "valid") && json.TryGetValue("user", out userValue))
                        {
                            // If "user" is not an object, the username and both dates stay null,
                            // but the result is still Ok.
                            var user = userValue as Dictionary<string, object>;
                            string? username = null;
                            DateTime? expiresAt = null;
                            DateTime? cadExpiresAt = null;
                            if (user != null)
                            {
                                username = GetStringValue(user, "username");
                                if (user.ContainsKey("expiresAt") && user["expiresAt"] != null)
                                {
                                    DateTime userExpires = GetDateTime(user, "expiresAt");
                                    // A GetDateTime result of DateTime.MinValue is treated as no
                                    // date, so expiresAt stays null rather than holding MinValue.
                                    expiresAt = userExpires > DateTime.MinValue ? userExpires : (DateTime?)null;
                                }
                                if (user.ContainsKey("cadExpiresAt") && user["cadExpiresAt"] != null)
                                {
                                    DateTime cadExpires = GetDateTime(user, "cadExpiresAt");
                                    cadExpiresAt = cadExpires > DateTime.MinValue ? cadExpires : (DateTime?)null;
                                }
                            }
                            string? newToken = GetStringValue(json, "newToken");

                            // The token is left null here and is only filled in below when
                            // newToken passes its own signature check.
                            AlneVia.AuthResult okResult = AlneVia.AuthResult.Ok((string?)null, DateTime.MinValue, username, expiresAt);
                            // A missing or badly signed newToken is dropped quietly, which leaves
                            // Token null instead of failing the whole result.
                            if (!string.IsNullOrEmpty(newToken) && VerifySignature(newToken))
                            {
                                okResult.Token = newToken;
                            }
                            // When the top-level "expiresAt" holds a real date, it is written over
                            // whatever Ok set for ExpiresAtUtc from the user-level date.
                            DateTime memberExpires = GetDateTime(json, "expiresAt");
                            if (memberExpires > DateTime.MinValue)
                            {
                                okResult.ExpiresAtUtc = memberExpires; // 主会员有效期
                            }
                            okResult.CadExpiresAtUtc = cadExpiresAt; // CAD 插件权限有效期（仅含 CAD 的账号有值，否则为 null）
                            result = okResult;
                        }
                        else
                        {
                            result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                        }
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        var error = ParseJson(text);
                        // Only the exact code "MACHINE_KICKED" gets the other-device message; any
                        // other 401 body, including one that is not JSON, gets the generic
                        // message.
                        if (error != null && GetStringValue(error, "error") == "MACHINE_KICKED")
                        {
                            result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "您的账号已在其他设备登录，本机已被挤下线");
                        }
                        else
                        {
                            result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                        }
                    }
                    else
                    {
                        // Any other status, such as 500, goes to BuildAuthResult along with the
                        // numeric code and the raw body.
                        result = BuildAuthResult((int)response.StatusCode, text);
                    }
                    return result;
                }
            }
            catch (Exception ex) { return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message); }
        }
    }

}
