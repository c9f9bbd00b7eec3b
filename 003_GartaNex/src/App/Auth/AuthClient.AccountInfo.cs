/*
 * Fetches account details for a token and machine id from the auth server and maps the JSON reply
 * onto an AuthResult. The body is read once and its signature is checked before the status or
 * content is trusted. Non-OK codes become failures, and an OK body is copied field by field. Any
 * exception becomes a network-error result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using AlneVia;

namespace App.Auth
{
    public static partial class AuthClient
    {
        internal static async Task<AuthResult> GetAccountInfoAsync(string serverUrl, string token, string machineId)
        {
            try
            {
                // A null token or machine id is sent as an empty string.
                var req = new Dictionary<string, object>
                {
                    ["token"] = token ?? string.Empty,
                    ["machineId"] = machineId ?? string.Empty
                };
                var resp = await PostJsonAsync(serverUrl, "/api/auth/me", req)
                    .ConfigureAwait(false);
                // Disposes the response on every return path below, including the early failures.
                using (resp)
                {
                    var raw = await ReadResponseAsync(resp).ConfigureAwait(false);
                    // A signature mismatch is reported as a network error, and it is checked
                    // before the status code.
                    if (!VerifyResponseSignature(resp, raw))
                        return AuthResult.Fail(AuthStatus.NetworkError, "服务器连接异常，请检查网络后重试");
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // 401 gets its own result; other non-OK codes go with the raw body to
                        // ParseAuthResult.
                        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            return AuthResult.Fail(AuthStatus.InvalidCredentials, "登录状态已失效，请重新登录");
                        return ParseAuthResult((int)resp.StatusCode, raw);
                    }
                    var d = ParseJson(raw);
                    if (d == null)
                        return AuthResult.Fail(AuthStatus.ServerError, "服务器响应无法解析");
                    AuthResult r;
                    // No token and DateTime.MinValue are passed, and the account fields are set
                    // afterwards.
                    r = AuthResult.Ok(null,
                        DateTime.MinValue,
                        GetString(d, "username"),
                        default(DateTime?));
                    r.AccountExpiresAtUtc = GetNullableDateTime(d, "accountExpiresAt");
                    // Parsing the string form accepts both 3 and "3"; a missing, null or
                    // non-integer value leaves MaxMachines unset.
                    if (d.TryGetValue("maxMachines", out var mx) && mx != null && int.TryParse(Convert.ToString(mx), out var mi0))
                        r.MaxMachines = mi0;
                    r.CadExpiresAtUtc = GetNullableDateTime(d, "cadExpiresAt");
                    r.CreatedAtUtc = GetDateTime(d, "createdAt");
                    // The list is empty rather than null when "machines" is absent, and
                    // non-dictionary entries are skipped.
                    r.Machines = new List<MachineInfo>();
                    if (d.TryGetValue("machines", out var msRaw) && msRaw is IEnumerable ms)
                    {
                        foreach (var mo in ms)
                        {
                            var m = mo as Dictionary<string, object>;
                            if (m != null)
                                r.Machines.Add(new MachineInfo
                                {
                                    MachineId = GetString(m, "machineId"),
                                    FirstSeenUtc = GetDateTime(m, "firstSeen"),
                                    LastSeenUtc = GetDateTime(m, "lastSeen")
                                });
                        }
                    }
                    return r;
                }
            }
            catch (Exception e)
            {
                return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败：" + e.Message);
            }
        }
    }
}
