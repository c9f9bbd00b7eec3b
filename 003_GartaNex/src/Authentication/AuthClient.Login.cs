/*
 * Sends login credentials and a machine fingerprint as JSON to the server's login endpoint, then
 * turns the reply into an AuthResult. VerifyResponseSignature runs before the status code is
 * checked, so a non-OK reply reaches BuildAuthResult only after that check passes. An OK reply
 * must parse, carry a non-empty token that passes VerifySignature, and may carry a user object
 * with a display name and expiry dates. Any exception becomes a NetworkError result carrying the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Authentication
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> LoginAsync(string serverUrl, string username, string password, string machineId)
        {
            AlneVia.AuthResult result;
            try
            {
                // Null arguments are sent as empty strings, so every key is always present in the
                // payload.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "username", username ?? string.Empty },
                    { "password", password ?? string.Empty },
                    { "machineId", machineId ?? string.Empty },
                    { "machineFp", f.MachineFingerprint.kj() }
                };
                using (HttpResponseMessage response = await AuthClient.PostJsonAsync(serverUrl, "/api/auth/login", payload).ConfigureAwait(false))
                {
                    string body = await AuthClient.ReadResponseAsync(response).ConfigureAwait(false);
                    // This runs before the status check, so an error reply that fails it becomes a
                    // NetworkError rather than keeping the server's own status.
                    if (!AuthClient.VerifyResponseSignature(response, body))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // Every status other than 200, including other 2xx codes such as 201, is
                        // passed on with the raw body.
                        return AuthClient.BuildAuthResult((int)response.StatusCode, body);
                    }
                    Dictionary<string, object> json = AuthClient.ParseJson(body);
                    if (json == null)
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "服务器响应无法解析");
                    }
                    string token = AuthClient.GetStringValue(json, "token");
                    if (string.IsNullOrEmpty(token))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "服务器响应缺少 token");
                    }
                    // A token that fails VerifySignature gets the same NetworkError result and
                    // message as a failed response check.
                    if (!AuthClient.VerifySignature(token))
                    {
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }
                    DateTime tokenExpiresAt = AuthClient.GetDateTime(json, "expiresAt");
                    // This falls back to the name the caller passed in when the reply has no
                    // non-empty user.username.
                    string displayName = username;
                    DateTime? expiresAtUtc = null;
                    DateTime? cadExpiresAtUtc = null;
                    object userValue;
                    if (json.TryGetValue("user", out userValue))
                    {
                        Dictionary<string, object> user = userValue as Dictionary<string, object>;
                        if (user != null)
                        {
                            string userName = AuthClient.GetStringValue(user, "username");
                            if (!string.IsNullOrEmpty(userName))
                            {
                                displayName = userName;
                            }
                            // The expiry is set only when the value is present, non-null and
                            // turned by GetDateTime into something later than DateTime.MinValue.
                            // Otherwise it stays null, and the same rule applies to cadExpiresAt
                            // below.
                            if (user.ContainsKey("expiresAt") && user["expiresAt"] != null)
                            {
                                DateTime expiresAt = AuthClient.GetDateTime(user, "expiresAt");
                                if (expiresAt > DateTime.MinValue)
                                {
                                    expiresAtUtc = expiresAt;
                                }
                            }
                            if (user.ContainsKey("cadExpiresAt") && user["cadExpiresAt"] != null)
                            {
                                DateTime cadExpiresAt = AuthClient.GetDateTime(user, "cadExpiresAt");
                                if (cadExpiresAt > DateTime.MinValue)
                                {
                                    cadExpiresAtUtc = cadExpiresAt;
                                }
                            }
                        }
                    }
                    AlneVia.AuthResult ok = AlneVia.AuthResult.Ok(token, tokenExpiresAt, displayName, expiresAtUtc);
                    // This is set after Ok because Ok takes no argument for it.
                    ok.CadExpiresAtUtc = cadExpiresAtUtc;
                    result = ok;
                }
            }
            catch (Exception ex)
            {
                // This covers exceptions from the request, from reading the body and from every
                // later call inside the try block.
                result = AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
            return result;
        }
    }
}
