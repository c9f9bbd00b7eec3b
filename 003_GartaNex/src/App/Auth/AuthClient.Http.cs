/*
 * Handles the HTTP side of authentication: it checks a token's RSA signature, posts JSON requests
 * through one lazily created HttpClient with a 30-second timeout, and turns failed HTTP status
 * codes plus server error text into AuthResult failures. PostJsonAsync joins NormalizeBaseUrl with
 * GetSharedHttpClient, and ParseAuthResult uses ParseErrorMessage and ContainsAny to pick a
 * failure status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using AlneVia;

namespace App.Auth
{
    public static partial class AuthClient
    {
        /// <summary>
        /// Succeeds only for exactly three dot-separated parts whose third part verifies over the
        /// bytes of the first two joined by a dot. For "a.b.c", the bytes of "a.b" are checked
        /// against the decoded "c". Any exception, such as bad base64url, gives false.
        /// </summary>
        internal static bool VerifySignature(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }
                // Empty parts are kept, so "a..c" still counts as three parts.
                string[] parts = token.Split(new char[] { '.' });
                if (parts.Length != 3)
                {
                    return false;
                }
                byte[] signedData = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
                byte[] signature = AuthClient.DecodeBase64Url(parts[2]);
                return AuthClient.VerifyRsaSignature(signedData, signature);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Read only when the shared client is built, so it holds for that client's whole life.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Built on first use, then reused by every request.
        /// </summary>
        private static System.Net.Http.HttpClient sharedHttpClient;
        private static readonly object SyncLock = new object();

        private static System.Net.Http.HttpClient GetSharedHttpClient()
        {
            if (sharedHttpClient != null)
            {
                return sharedHttpClient;
            }

            lock (SyncLock)
            {
                // The second check inside the lock stops two threads that both passed the unlocked
                // check from each building a client.
                if (sharedHttpClient != null)
                {
                    return sharedHttpClient;
                }

                // TLS 1.2/1.1 명시는 구버전 .NET에서 타입 미존재 시 예외 가능 → try/catch로 무시
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch { }

                // 프록시 우회, 제한 시간 지정.
                System.Net.Http.HttpClient h = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseProxy = false })
                {
                    Timeout = AuthClient.Timeout
                };

                // Stored only after the handler and timeout are set.
                sharedHttpClient = h;
                return sharedHttpClient;
            }
        }

        private static Task<HttpResponseMessage> PostJsonAsync(string baseUrl, string path, object body)
        {
            string requestUri = AuthClient.NormalizeBaseUrl(baseUrl) + path;
            // A body that is null or not a Dictionary<string, object> is sent as an empty JSON
            // object.
            StringContent content = new StringContent(MiniJson.Serialize((body as Dictionary<string, object>) ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json");
            return AuthClient.GetSharedHttpClient().PostAsync(requestUri, content);
        }

        private static async Task<string> ReadResponseAsync(HttpResponseMessage response)
        {
            return await response.Content.ReadAsStringAsync();
        }

        public static string NormalizeBaseUrl(string baseUrl)
        {
            string text = (baseUrl ?? string.Empty).Trim();
            while (text.EndsWith("/", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }

        /// <summary>
        /// For 401, uses the server message or a default. For 403, machine keywords win over expiry
        /// keywords. A 403 matching neither falls through to the generic ServerError. For 429,
        /// gives a fixed rate-limit message.
        /// </summary>
        private static AuthResult ParseAuthResult(int statusCode, string body)
        {
            string text = AuthClient.ParseErrorMessage(body);
            if (statusCode == 401)
            {
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.InvalidCredentials, string.IsNullOrEmpty(text) ? "输入的账号密码错误，如果没有账号密码，请联系作者购买！" : text);
            }
            if (statusCode == 403)
            {
                if (AuthClient.ContainsAny(text, new string[]
                {
                    "machine",
                    "设备",
                    "机器"
                }))
                {
                    return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.MachineLimitExceeded, "账号绑定的机器数已达上限");
                }
                if (AuthClient.ContainsAny(text, new string[]
                {
                    "expired",
                    "到期",
                    "过期"
                }))
                {
                    return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.AccountExpired, "账号已到期，请联系管理员续期");
                }
            }
            if (statusCode == 429)
            {
                return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, "请求过于频繁，请稍后再试");
            }
            return AlneVia.AuthResult.Fail(AlneVia.AuthStatus.ServerError, string.IsNullOrEmpty(text) ? ("服务器错误（HTTP " + statusCode.ToString() + "）") : ("服务器错误：" + text));
        }

        /// <summary>
        /// Matches substrings ordinally, ignoring case, and returns on the first hit. Null or empty
        /// text never matches.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] array = keywords;
            for (int i = 0; i < array.Length; i++)
            {
                string value = array[i];
                if (text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
