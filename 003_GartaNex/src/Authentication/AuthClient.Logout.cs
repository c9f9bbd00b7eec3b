/*
 * Logout posts the token as JSON to the server's logout endpoint and maps the HTTP status, the
 * response signature check and any exception into an AuthResult, while token validation simply
 * forwards to ValidateTokenAsync2.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Authentication
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> ValidateTokenAsync(string serverUrl, string token)
        {
            return await ValidateTokenAsync2(serverUrl, token).ConfigureAwait(false);
        }

        public static async Task<AlneVia.AuthResult> LogoutAsync(string serverUrl, string token)
        {
            try
            {
                // A null token is sent as an empty string.
                var p = new System.Collections.Generic.Dictionary<string, object> { { "token", token ?? string.Empty } };
                using (var msg = await PostJsonAsync(serverUrl, "/api/auth/logout", p).ConfigureAwait(false))
                {
                    // Any status other than 200 fails as ServerError before the body is read.
                    if (msg.StatusCode != HttpStatusCode.OK)
                        return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "登出请求未成功（HTTP " + (int)msg.StatusCode + "）");
                    // Success needs both a 200 status and a body whose signature
                    // VerifyResponseSignature accepts.
                    if (VerifyResponseSignature(msg, await ReadResponseAsync(msg).ConfigureAwait(false)))
                        return AlneVia.AuthResult.Ok();
                    // A failed signature check is reported as NetworkError, not ServerError.
                    return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                }
            }
            catch (Exception ex) { return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message); }
        }
    }
}
