/*
 * Sends login, token-refresh and token-validation requests to an authentication server and turns
 * each reply into an AuthResult. All three calls share one lazily created HttpClient with a fixed
 * timeout. Fields are read from the raw response text with ExtractJsonString and ExtractMessage.
 * Any exception is caught and reported through Message, with HttpStatus left at -1 to show that no
 * HTTP response was recorded.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlneVia;


namespace Authentication
{
    public static partial class AuthClient
    {
        /// <summary>
        /// Applied to the shared client, so it bounds every request; a request that times out
        /// throws and ends up in the catch blocks below.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        private static HttpClient httpClient;
        private static readonly object SyncRoot = new object();
        private const string KeyModulusEncoded = "z87KPAeKPUu0_YalqNXHoTMoedeWEF0GRBNEhAjXZGPUJGGFPfzB9C438Vmmhq_DKqSB6RlrXcfVrdsTXfrUgGnh1imYxv-1xX-ZopSFyVbbCUpSebdXd5lfTCapmPUwxDEUd8aWvLbHw28yhOM4ApfkGubYDVLcDfUbUvONCQaZmzNx0RABbn9MwsLOMobeSHgsXLwF853G3I14wSxG59nFl9KsPR7rCgMLkIB6YmcOumZzbLsCj7i749SAYl44qQkqrG_RoMltrZOfuWoVyffnKj0NIkcLObyP_U-YSR3QtqnirEa25_k0v886n1EizJeKZClbVMvCb_mBUi3tJQ";
        private const string KeyExponentEncoded = "AQAB";

        private static HttpClient GetHttpClient()
        {
            // Double-checked locking: the outer test skips the lock once the client exists, and
            // the inner test stops two racing threads from both creating a client.
            if (httpClient == null)
            {
                lock (SyncRoot)
                {
                    if (httpClient == null)
                    {
                        // Uses |= so protocols already enabled stay on; if setting them throws,
                        // the error is ignored and the client is still created.
                        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; } catch { }
                        // UseProxy = false sends requests straight to the server and ignores any
                        // system proxy setting.
                        var hc = new HttpClient(new HttpClientHandler { UseProxy = false });
                        hc.Timeout = RequestTimeout;
                        httpClient = hc;
                    }
                }
            }
            return httpClient;
        }

        public static async Task<AuthResult> LoginAsync(string serverUrl, string username, string password, string machineId)
        {
            return await SendLoginAsync(serverUrl, username, password, machineId).ConfigureAwait(false);
        }

        private static async Task<AuthResult> SendLoginAsync(string serverUrl, string username, string password, string machineId)
        {
            // HttpStatus starts at -1 and is overwritten only once a response arrives, so -1 after
            // return means the request or read failed.
            var r = new AuthResult { HttpStatus = -1 };
            try
            {
                // Trimming the trailing slash keeps the path from doubling, so "server/" and
                // "server" both become "server/api/auth/login".
                var url = serverUrl.TrimEnd('/') + "/api/auth/login";
                var body = new { username, password, machine_id = machineId };
                var json = JsonConvert.Serialize(body);
                var resp = await GetHttpClient().PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is read and parsed even for error statuses, so a server-supplied
                // message reaches the caller on failure too.
                r.HttpStatus = (int)resp.StatusCode;
                r.Success = resp.IsSuccessStatusCode;
                r.Message = ExtractMessage(text);
                r.Token = ExtractJsonString(text, "token");
                r.LicenseKey = ExtractJsonString(text, "license_key");
                r.Role = ExtractJsonString(text, "role");
                r.ExpiresAt = ExtractJsonString(text, "expires_at");
                // A missing license_id becomes "", which TryParse rejects, leaving LicenseId
                // unset; "42" gives LicenseId = 42.
                long lid; if (long.TryParse(ExtractJsonString(text, "license_id") ?? "", out lid)) r.LicenseId = lid;
                // The inputs are echoed back so the caller has what it needs for a later refresh
                // or validation.
                r.MachineId = machineId;
                r.Username = username;
                r.ServerUrl = serverUrl;
            }
            catch (Exception ex)
            {
                // The fixed prefix is followed by the exception's own message.
                r.Message = "연결 실패: " + ex.Message;
            }
            return r;
        }

        public static async Task<AuthResult> RefreshTokenAsync(string serverUrl, string token, string machineId)
        {
            return await SendRefreshAsync(serverUrl, token, machineId).ConfigureAwait(false);
        }

        private static async Task<AuthResult> SendRefreshAsync(string serverUrl, string token, string machineId)
        {
            var r = new AuthResult { HttpStatus = -1 };
            try
            {
                var url = serverUrl.TrimEnd('/') + "/api/auth/refresh";
                var body = new { token, machine_id = machineId };
                var json = JsonConvert.Serialize(body);
                var resp = await GetHttpClient().PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                r.HttpStatus = (int)resp.StatusCode;
                r.Success = resp.IsSuccessStatusCode;
                r.Message = ExtractMessage(text);
                r.Token = ExtractJsonString(text, "token");
                r.LicenseKey = ExtractJsonString(text, "license_key");
                r.Role = ExtractJsonString(text, "role");
                r.ExpiresAt = ExtractJsonString(text, "expires_at");
                // Unlike login, Username and LicenseId are not filled in from a refresh response.
                r.MachineId = machineId;
                r.ServerUrl = serverUrl;
            }
            catch (Exception ex)
            {
                r.Message = "연결 실패: " + ex.Message;
            }
            return r;
        }

        public static async Task<AuthResult> ValidateTokenAsync(string serverUrl, string token)
        {
            var r = new AuthResult { HttpStatus = -1 };
            try
            {
                var url = serverUrl.TrimEnd('/') + "/api/admin/me";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The token is sent as a Bearer Authorization header rather than in a JSON body.
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var resp = await GetHttpClient().SendAsync(req).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                r.HttpStatus = (int)resp.StatusCode;
                r.Success = resp.IsSuccessStatusCode;
                r.Token = token;
                r.ServerUrl = serverUrl;
                r.Role = ExtractJsonString(text, "role");
                r.Username = ExtractJsonString(text, "username");
                // The machine id comes from GetMachineId, because this method takes no machine id
                // parameter.
                r.MachineId = GetMachineId();
                // The message is fixed text chosen by the success flag, not extracted from the
                // response body.
                r.Message = r.Success ? "OK" : "토큰 만료 / 인증 실패";
            }
            catch (Exception ex)
            {
                r.Message = "연결 실패: " + ex.Message;
            }
            return r;
        }
    }
}
