/*
 * Sends a password change for a session token and machine to the server and turns the reply into
 * an AuthResult. The response signature is checked before any status is trusted, and statuses
 * without a case of their own go to ParseAuthResult.
 */
namespace App.Auth
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using AlneVia;

    public static partial class AuthClient
    {
        public static async Task<AuthResult> ChangePasswordAsync(string token, string machineId, string oldPassword, string newPassword, string serverUrl)
        {
            AuthResult result;
            try
            {
                // Null arguments are sent as empty strings, so each key is always present in the
                // request body.
                var payload = new Dictionary<string, object>
                {
                    { "token", token ?? string.Empty },
                    { "machineId", machineId ?? string.Empty },
                    { "oldPassword", oldPassword ?? string.Empty },
                    { "newPassword", newPassword ?? string.Empty }
                };

                using (HttpResponseMessage response = await PostJsonAsync(serverUrl, "/api/auth/passwd", payload).ConfigureAwait(false))
                {
                    string body = await ReadResponseAsync(response).ConfigureAwait(false);

                    // A reply whose signature does not verify is reported as a connection problem
                    // even when its status is 200.
                    if (!VerifyResponseSignature(response, body))
                    {
                        result = AuthResult.Fail(AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // A successful change returns no new session data: only null fields and
                        // DateTime.MinValue for the expiry.
                        result = AuthResult.Ok(null, DateTime.MinValue, null, null);
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        string message = ParseErrorMessage(body);
                        // The server's parsed message wins; the built-in text is used only when
                        // parsing gives null or empty.
                        result = AuthResult.Fail(AuthStatus.InvalidCredentials, string.IsNullOrEmpty(message) ? "原密码错误" : message);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        string message = ParseErrorMessage(body);
                        result = AuthResult.Fail(AuthStatus.ServerError, string.IsNullOrEmpty(message) ? "新密码不符合要求（需≥8位且包含字母和数字）" : message);
                    }
                    else
                    {
                        result = ParseAuthResult((int)response.StatusCode, body);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from sending, reading or parsing becomes a NetworkError result
                // with the exception text, so the caller gets a result instead of an exception.
                result = AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }

            return result;
        }
    }
}
