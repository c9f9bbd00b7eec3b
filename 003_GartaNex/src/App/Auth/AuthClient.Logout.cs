/*
 * Sends a logout request to the auth server as a JSON POST and turns the reply into an AuthResult.
 * The reply's signature is checked before its HTTP status is trusted, and any exception becomes a
 * NetworkError result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;

using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using DialogResult = System.Windows.Forms.DialogResult;
using Color = System.Drawing.Color;
using Exception = System.Exception;
using AlneVia;

namespace App.Auth
{
    // ==================== 服务器通信 ==========================
    public static partial class AuthClient
    {
        public static async Task<AuthResult> LogoutAsync(string serverUrl, string token)
        {
            try
            {
                // A null token is sent as an empty string, so the payload always carries a token
                // key.
                var payload = new Dictionary<string, object>()
                {
                    {"token", (object)(token ?? string.Empty)},
                };
                using (var resp = await PostJsonAsync(serverUrl, "/api/auth/logout", payload).ConfigureAwait(false))
                {
                    var s = await ReadResponseAsync(resp).ConfigureAwait(false);
                    // A reply that fails the signature check is reported like a network fault,
                    // even when its status is 200.
                    if (!VerifyResponseSignature(resp, s))
                    {
                        return AuthResult.Fail(AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    }
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Success carries nulls and DateTime.MinValue in place of any session
                        // values.
                        return AuthResult.Ok(null, DateTime.MinValue, null);
                    }
                    // Any other status yields ServerError with the numeric code in the message; a
                    // 401 reply gives "HTTP 401".
                    return AuthResult.Fail(AuthStatus.ServerError, "登出请求未成功（HTTP " + ((int)resp.StatusCode).ToString() + "）");
                }
            }
            catch (Exception ex)
            {
                return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败：" + ex.Message);
            }
        }

        public static async Task<AuthResult> HeartbeatAsync(string serverUrl, string token, string machineId)
        {
            // Despite its name, this forwards the token to LogoutAsync; the machine id is not sent.
            return await LogoutAsync(serverUrl, token).ConfigureAwait(false);
        }
    }
}
