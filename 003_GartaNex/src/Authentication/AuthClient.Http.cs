/*
 * Checks the signature of three-part tokens, sends JSON requests to the auth service, and turns
 * failed HTTP responses into AuthResult failures. VerifySignature rebuilds the signed
 * header.payload bytes and hands them, with the decoded signature, to a byte-based overload.
 * PostJsonAsync joins the trimmed base URL with a path and posts through the client from
 * GetHttpClient. BuildAuthResult gets the server's "error" text through ExtractErrorMessage,
 * ParseJson and GetStringValue, then picks a status from the code and keywords.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Authentication
{
    /// <summary>
    /// 认证服务客户端：令牌校验、JSON 请求与失败结果解析。
    /// </summary>
    public static partial class AuthClient
    {
        // 校验三段式令牌（header.payload.signature）的签名
        private static bool VerifySignature(string token)
        {
            // Any exception from splitting, Base64Url decoding or verifying is caught, so a
            // malformed token gives false instead of an error.
            try
            {
                if (string.IsNullOrEmpty(token))
                    return false;

                string[] labelParts = token.Split('.');
                if (labelParts.Length != 3)
                    return false;

                // The signed data is the original header and payload text joined by a dot, so
                // "a.b.c" is checked over the UTF-8 bytes of "a.b".
                byte[] data = System.Text.Encoding.UTF8.GetBytes(labelParts[0] + "." + labelParts[1]);
                byte[] signature = DecodeBase64Url(labelParts[2]);
                return VerifySignature(data, signature);
            }
            catch
            {
                return false;
            }
        }

        // 以 JSON 形式 POST 到服务地址
        private static System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> PostJsonAsync(string baseUrl, string path, object body)
        {
            string encodedPath = TrimTrailingSlash(baseUrl) + path;
            // A body that is not a Dictionary<string, object> is sent as an empty JSON object.
            System.Net.Http.StringContent requestContent = new System.Net.Http.StringContent(AlneVia.MiniJson.Serialize(body as System.Collections.Generic.Dictionary<string, object> ?? new System.Collections.Generic.Dictionary<string, object>()), System.Text.Encoding.UTF8, "application/json");
            return GetHttpClient().PostAsync(encodedPath, requestContent);
        }

        // 读取响应正文
        private static async System.Threading.Tasks.Task<string> ReadResponseAsync(System.Net.Http.HttpResponseMessage response)
        {
            return await response.Content.ReadAsStringAsync();
        }

        // 去掉服务地址末尾的斜杠
        public static string TrimTrailingSlash(string url)
        {
            string normalized = (url ?? string.Empty).Trim();
            // Every trailing slash is stripped, not just one, and a null URL becomes an empty
            // string.
            while (normalized.EndsWith("/", System.StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            return normalized;
        }

        // 根据 HTTP 状态码与响应正文构造失败结果
        private static AlneVia.AuthResult BuildAuthResult(int statusCode, string body)
        {
            string serverMessage = ExtractErrorMessage(body);

            // For 401 the server's own message wins, and the default text is used only when none
            // was found.
            if (statusCode == 401)
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, string.IsNullOrEmpty(serverMessage) ? "输入的账号密码错误，如果没有账号密码，请联系作者购买！" : serverMessage);

            if (statusCode == 403)
            {
                // A 403 is checked for expiry words before machine words, so text with both counts
                // as expired. A 403 with neither falls through to the generic server error below.
                if (ContainsAnyKeyword(serverMessage, "expired", "到期", "过期"))
                    return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.AccountExpired, "账号已到期，请联系管理员续期");
                if (ContainsAnyKeyword(serverMessage, "machine", "设备", "机器"))
                    return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.MachineLimitExceeded, "账号绑定的机器数已达上限");
            }

            // Rate limiting maps to ServerError with a fixed message, ignoring any server text.
            if (statusCode == 429)
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "请求过于频繁，请稍后再试");

            return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, string.IsNullOrEmpty(serverMessage) ? "服务器错误（HTTP " + statusCode.ToString() + "）" : "服务器错误：" + serverMessage);
        }

        // 忽略大小写判断文本是否包含任一关键字
        private static bool ContainsAnyKeyword(string text, params string[] keywords)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            string[] tokenTable = keywords;
            for (int tokenIndex = 0; tokenIndex < tokenTable.Length; tokenIndex++)
            {
                string currentToken = tokenTable[tokenIndex];
                // Matching is ordinal and case-insensitive, so "Expired" matches "expired".
                if (text.IndexOf(currentToken, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // 从 JSON 响应中取出 error 字段
        private static string ExtractErrorMessage(string body)
        {
            // A body that fails to parse gives null, which makes BuildAuthResult use its default
            // messages.
            try
            {
                System.Collections.Generic.Dictionary<string, object> errorData = ParseJson(body);
                if (errorData == null)
                    return null;
                return GetStringValue(errorData, "error");
            }
            catch
            {
                return null;
            }
        }

        private static System.Collections.Generic.Dictionary<string, object> ParseJson(string json)
        {
            return AlneVia.MiniJson.ParseObject(json);
        }

        // 读取字典中的字符串值
        private static string GetStringValue(System.Collections.Generic.Dictionary<string, object> data, string key)
        {
            object result;
            // Non-string values are turned into text, so a numeric error 5 comes back as "5".
            if (data != null && data.TryGetValue(key, out result) && result != null)
                return System.Convert.ToString(result);
            return null;
        }
    }
}
