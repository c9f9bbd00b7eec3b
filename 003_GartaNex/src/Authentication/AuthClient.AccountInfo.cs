/*
 * Fetches the current account's details from the auth server's /api/auth/me endpoint and turns the
 * JSON reply into an AuthResult. The token and machine id are posted, and the response signature
 * is checked before the body is used. Non-OK status codes become failure results. On success, the
 * username, expiry dates, creation date, machine limit and registered machines are copied across.
 * Any exception inside the request path is returned as a NetworkError result instead of
 * propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.IO.Compression;

namespace Authentication {
    public static partial class AuthClient {
        private static async Task<AlneVia.AuthResult> ServerGetMe(string serverUrl, string token, string machineId) {
            try {
                // A null token or machine id is sent as an empty string, so the request body
                // always carries both keys.
                using (HttpResponseMessage resp = await PostJsonAsync(serverUrl, "/api/auth/me", new Dictionary<string, object> {{"token", token ?? string.Empty}, {"machineId", machineId ?? string.Empty}}).ConfigureAwait(false)) {
                    string text = await ReadResponseAsync(resp).ConfigureAwait(false);
                    // The signature is checked before the status code, so a badly signed error
                    // reply reports a generic connection problem rather than the server's own
                    // message.
                    if (!VerifyResponseSignature(resp, text)) return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    if (resp.StatusCode != HttpStatusCode.OK) {
                        // A 401 is reported as expired login credentials; any other non-OK code is
                        // handed to BuildAuthResult with the raw body.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized) return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                        return BuildAuthResult((int)resp.StatusCode, text);
                    }
                    Dictionary<string, object> d = ParseJson(text);
                    if (d == null) return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "服务器响应无法解析");
                    AlneVia.AuthResult info = AlneVia.AuthResult.Ok(null, DateTime.MinValue, GetStringValue(d, "username"), null);
                    info.AccountExpiresAtUtc = GetNullableDateTime(d, "accountExpiresAt");
                    info.CadExpiresAtUtc = GetNullableDateTime(d, "cadExpiresAt");
                    info.CreatedAtUtc = GetDateTime(d, "createdAt");
                    int maxMachines;
                    object magic;
                    // maxMachines is parsed from its string form, so a JSON number or a numeric
                    // string both work; a missing or unparsable value leaves MaxMachines
                    // unchanged.
                    if (d.TryGetValue("maxMachines", out magic) && magic != null && int.TryParse(Convert.ToString(magic), out maxMachines)) info.MaxMachines = maxMachines;
                    object arr;
                    if (d.TryGetValue("machines", out arr) && arr != null) {
                        // When the key is present, Machines is at least an empty list; entries
                        // that are not JSON objects are skipped.
                        info.Machines = new List<AlneVia.MachineInfo>();
                        IEnumerable e = arr as IEnumerable;
                        if (e != null) foreach (object o in e) {
                            Dictionary<string, object> m = o as Dictionary<string, object>;
                            if (m != null) info.Machines.Add(new AlneVia.MachineInfo { MachineId = GetStringValue(m, "machineId"), FirstSeenUtc = GetDateTime(m, "firstSeen"), LastSeenUtc = GetDateTime(m, "lastSeen") });
                        }
                    }
                    return info;
                }
            } catch (Exception ex) { return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.NetworkError, "网络连接失败：" + ex.Message); }
        }
    }
}
