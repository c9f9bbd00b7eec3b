/*
 * Checks a saved login token with the server and turns the reply into an AuthResult. It posts the
 * token, the machine id and a board serial to the verify endpoint, then checks the response
 * signature before reading the status or body. A 200 reply that passes the checks gives a success
 * result with a replacement token and optional expiry times. Failures become InvalidCredentials or
 * NetworkError results, and any exception is caught and returned as a NetworkError rather than
 * thrown.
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
        /// <summary>
        /// Only forwards to VerifyTokenAsync, reordering the arguments to its token, machineId,
        /// serverUrl order.
        /// </summary>
        public static async Task<AlneVia.AuthResult> LoginWithTokenAsync(string serverUrl, string token, string machineId)
        {
            return await VerifyTokenAsync(token, machineId, serverUrl).ConfigureAwait(false);
        }

        public static async Task<AlneVia.AuthResult> VerifyTokenAsync(string token, string machineId, string serverUrl)
        {
            try
            {
                // Null token or machineId is sent as an empty string, so the body always carries
                // all three keys.
                var reqBody = new Dictionary<string, object>
                {
                    { "token", token ?? string.Empty },
                    { "machineId", machineId ?? string.Empty },
                    { "machineFp", AntiDebug.SessionStore.GetBoardSerial() }
                };
                using (var resp = await PostJsonAsync(serverUrl, "/api/auth/verify", reqBody).ConfigureAwait(false))
                {
                    var str = await ReadResponseAsync(resp).ConfigureAwait(false);
                    // The signature is checked before the status code, so a reply that fails it is
                    // reported as a network error whatever its status.
                    if (!VerifyResponseSignature(resp, str))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }

                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        // A 401 is split by the body's "error" field: MACHINE_KICKED gets its own
                        // message, and anything else, including an unparsable body, gets the
                        // generic expired-login message.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            var mi = ParseJson(str);
                            if (mi != null && GetString(mi, "error") == "MACHINE_KICKED")
                            {
                                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "您的账号已在其他设备登录，本机已被挤下线");
                            }
                            return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                        }
                        // Non-200 codes other than 401 are passed to ParseAuthResult as their
                        // numeric value with the raw body.
                        return ParseAuthResult((int)resp.StatusCode, str);
                    }

                    var obj = ParseJson(str);
                    if (obj == null || !GetBool(obj, "valid"))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                    }

                    var newToken = GetString(obj, "newToken");
                    // A success result therefore always carries a non-empty replacement token that
                    // passed VerifySignature.
                    if (string.IsNullOrEmpty(newToken) || !VerifySignature(newToken))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                    }

                    Dictionary<string, object> userObj = null;
                    if (obj.TryGetValue("user", out var u))
                    {
                        // If "user" is missing or not a dictionary, the username and both user
                        // expiries stay null.
                        userObj = u as Dictionary<string, object>;
                    }

                    string username = null;
                    DateTime? userExpiresAt = null;
                    DateTime? cadExpiresAt = null;
                    if (userObj != null)
                    {
                        username = GetString(userObj, "username");

                        if (userObj.ContainsKey("expiresAt") && userObj["expiresAt"] != null)
                        {
                            var userExpires = GetDateTime(userObj, "expiresAt");
                            // Only dates later than DateTime.MinValue are kept, so a MinValue
                            // result leaves the field null.
                            if (userExpires > DateTime.MinValue)
                            {
                                userExpiresAt = userExpires;
                            }
                        }

                        if (userObj.ContainsKey("cadExpiresAt") && userObj["cadExpiresAt"] != null)
                        {
                            var cadExpires = GetDateTime(userObj, "cadExpiresAt");
                            if (cadExpires > DateTime.MinValue)
                            {
                                cadExpiresAt = cadExpires;
                            }
                        }
                    }

                    // The token is filled in afterwards, and ExpiresAtUtc is replaced only when
                    // the top-level "expiresAt" is later than MinValue. Otherwise it keeps
                    // whatever Ok set from the MinValue argument.
                    var result = AlneVia.AuthResult.Ok(null, DateTime.MinValue, username, userExpiresAt);
                    result.Token = newToken;
                    var expiresAt = GetDateTime(obj, "expiresAt");
                    if (expiresAt > DateTime.MinValue)
                    {
                        result.ExpiresAtUtc = expiresAt;
                    }
                    // The CAD expiry comes from the user object, not from the top level.
                    result.CadExpiresAtUtc = cadExpiresAt;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, reading or parsing all end here, with the exception
                // message added to the text.
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
        }
    }
}
