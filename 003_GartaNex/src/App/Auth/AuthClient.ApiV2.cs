/*
 * Talks to an authentication server's v2 HTTP endpoints for login and password change, and turns
 * network, HTTP and JSON problems into failed AuthResults instead of exceptions. Login posts the
 * credentials and machine id as JSON, then checks the reply in order: status code, a JSON object
 * root, a boolean success flag, and a license. If the license asks for it, the license's signature
 * must also pass LicenseSig before success is reported, and the JWT fields are returned either
 * way. Token login and refresh throw NotSupportedException, logout finishes locally without a
 * request, and password change posts to its own endpoint with looser response checks.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlneVia;

namespace App.Auth
{
    public static partial class AuthClient
    {

        // 라이선스 서명 검증용 RSA 공개키: modulus(base64url)와 exponent.
        private const string rsaModulus = "z87KPAeKPUu0_YalqNXHoTMoedeWEF0GRBNEhAjXZGPUJGGFPfzB9C438Vmmhq_DKqSB6RlrXcfVrdsTXfrUgGnh1imYxv-1xX-ZopSFyVbbCUpSebdXd5lfTCapmPUwxDEUd8aWvLbHw28yhOM4ApfkGubYDVLcDfUbUvONCQaZmzNx0RABbn9MwsLOMobeSHgsXLwF853G3I14wSxG59nFl9KsPR7rCgMLkIB6YmcOumZzbLsCj7i749SAYl44qQkqrG_RoMltrZOfuWoVyffnKj0NIkcLObyP_U-YSR3QtqnirEa25_k0v886n1EizJeKZClbVMvCb_mBUi3tJQ";
        private const string rsaExponent = "AQAB";

        /// <summary>
        /// Every early return yields AuthResult.Fail with a user-facing message, and the reason
        /// goes to the WB_Auth log, so callers only need to inspect the result.
        /// </summary>
        private static async Task<AuthResult> LoginInternalAsync(string serverUrl, string username, string password, string machineId)
        {
            Debug.LogMessage("WB_Auth", "Login called", Debug.DebugLevel.BASIC);
            Debug.LogMessage("WB_Auth", "serverUrl=" + (serverUrl ?? ""), Debug.DebugLevel.BASIC);

            // Only emptiness flags are logged, so credential values never reach the log; empty
            // values are still sent to the server as they are.
            bool usernameEmpty = string.IsNullOrWhiteSpace(username);
            bool passwordEmpty = string.IsNullOrWhiteSpace(password);
            bool machineIdEmpty = string.IsNullOrWhiteSpace(machineId);

            Debug.LogMessage("WB_Auth", string.Concat(new string[]
            {
                "username empty=", usernameEmpty.ToString(),
                " password empty=", passwordEmpty.ToString(),
                " machineId empty=", machineIdEmpty.ToString()
            }), Debug.DebugLevel.BASIC);

            // 서버 미도달 시 발생하는 예외 유형까지 상세 로그로 남긴다.
            System.Net.Http.HttpResponseMessage response;
            try
            {
                System.Uri uri;
                if (!System.Uri.TryCreate(serverUrl, System.UriKind.Absolute, out uri))
                {
                    Debug.LogMessage("WB_Auth", "Invalid server URL format: " + (serverUrl ?? ""), Debug.DebugLevel.BASIC);
                    return AuthResult.Fail("서버 URL 형식이 올바르지 않습니다. 예: https://server.example");
                }

                string loginUrl = serverUrl.TrimEnd('/') + "/api/v2/login";
                Debug.LogMessage("WB_Auth", "POST " + loginUrl, Debug.DebugLevel.BASIC);

                var bodyObj = new Newtonsoft.Json.Linq.JObject();
                bodyObj["username"] = username;
                bodyObj["password"] = password;
                bodyObj["machine_id"] = machineId;

                string json = bodyObj.ToString(Newtonsoft.Json.Formatting.None);

                System.Net.Http.HttpContent content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                System.Net.Http.HttpClient client = GetSharedHttpClient();
                // Any exception from building or sending the request, such as a connection failure
                // or cancellation, is caught below and becomes a Fail that includes the exception
                // message.
                response = await client.PostAsync(loginUrl, content).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Debug.LogMessage("WB_Auth", "HTTP exception: " + ex.GetType().Name + ": " + ex.Message, Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 서버에 연결할 수 없습니다. (" + ex.Message + ")");
            }

            Debug.LogMessage("WB_Auth", "HTTP status=" + ((int)response.StatusCode).ToString() + " " + response.ReasonPhrase, Debug.DebugLevel.BASIC);

            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Line breaks are escaped so the preview stays on one log line; a 1000-character body
            // is logged as its first 600 characters plus "...(truncated)".
            string preview = (text ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
            const int maxPreview = 600;
            if (preview.Length > maxPreview)
            {
                preview = preview.Substring(0, maxPreview) + "...(truncated)";
            }

            Debug.LogMessage("WB_Auth", "HTTP body preview=" + preview, Debug.DebugLevel.BASIC);

            // 200이 아니면 상태 코드 + 본문 앞부분으로 원인 구분 (400=입력/UTF-8, 401/403=인증, 500=서버, 502=게이트웨이 등)
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 401 response with body {"error":"bad"} produces "HTTP 401 —
                // {"error":"bad"}"; a 300-character body is cut to 180 characters plus "..."; a
                // whitespace-only body leaves just "HTTP 401".
                string errDetail = "HTTP " + ((int)response.StatusCode).ToString();
                string bodyShort = (text ?? "").Replace("\r", " ").Replace("\n", " ");
                const int maxBody = 180;
                if (bodyShort.Length > maxBody)
                {
                    bodyShort = bodyShort.Substring(0, maxBody) + "...";
                }
                if (!string.IsNullOrWhiteSpace(bodyShort))
                {
                    errDetail += " — " + bodyShort;
                }
                Debug.LogMessage("WB_Auth", "Login failed: " + errDetail, Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: " + errDetail);
            }

            JToken parsed;
            try
            {
                // JSON is parsed only after a 2xx status, so non-JSON error pages have already
                // been reported by status code above.
                parsed = JToken.Parse(text);
            }
            catch (System.Exception ex)
            {
                Debug.LogMessage("WB_Auth", "Login response JSON parse exception: " + ex.GetType().Name + ": " + ex.Message, Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 서버 응답이 JSON이 아닙니다.");
            }

            if (!(parsed is JObject root))
            {
                Debug.LogMessage("WB_Auth", "Login response JSON root is not an object", Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 서버 응답이 잘못되었습니다.");
            }

            Debug.LogMessage("WB_Auth", "root keys: " + string.Join(",", root.Properties().Select(p => p.Name)), Debug.DebugLevel.BASIC);

            bool success;
            // The key is matched case-insensitively, so "Success" also works, but the value must
            // be a JSON boolean; a string "true" or the number 1 is treated as a malformed
            // response.
            if (!root.TryGetValue("success", StringComparison.OrdinalIgnoreCase, out var successToken) ||
                successToken == null || successToken.Type != JTokenType.Boolean)
            {
                Debug.LogMessage("WB_Auth", "Login response missing boolean 'success'", Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 서버 응답이 잘못되었습니다.");
            }
            success = successToken.Value<bool>();
            Debug.LogMessage("WB_Auth", "success=" + success.ToString(), Debug.DebugLevel.BASIC);

            string message = "";
            // The message is optional; if it is missing or not a string, message stays "".
            if (root.TryGetValue("message", StringComparison.OrdinalIgnoreCase, out var msgToken) &&
                msgToken != null && msgToken.Type == JTokenType.String)
            {
                message = (string)msgToken ?? "";
            }

            if (!success)
            {
                // On failure, "error" is used only when "message" is empty or whitespace; for
                // example {"success":false,"message":"","error":"locked"} produces a fail text
                // ending in "locked". If neither field is present, only the prefix remains.
                if (string.IsNullOrWhiteSpace(message) &&
                    root.TryGetValue("error", StringComparison.OrdinalIgnoreCase, out var errToken) &&
                    errToken != null && errToken.Type == JTokenType.String)
                {
                    message = (string)errToken ?? "";
                }

                return AuthResult.Fail("로그인 실패: " + message);
            }

            if (!root.TryGetValue("license", StringComparison.OrdinalIgnoreCase, out var licenseToken) || licenseToken == null)
            {
                Debug.LogMessage("WB_Auth", "Login response missing 'license'", Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 라이선스 정보가 없습니다.");
            }

            JObject license;
            // The license can come either as an embedded object or as a string holding JSON. A
            // null string parses as "{}", and text that doesn't parse becomes an empty object
            // rather than a failure.
            if (licenseToken.Type == JTokenType.String)
            {
                try { license = JObject.Parse(((string)licenseToken) ?? "{}"); }
                catch { license = new JObject(); }
            }
            else if (licenseToken.Type == JTokenType.Object)
            {
                license = (JObject)licenseToken;
            }
            else
            {
                // license가 문자열/객체가 아니면 실패로 처리한다.
                Debug.LogMessage("WB_Auth", "license token unexpected type=" + licenseToken.Type.ToString(), Debug.DebugLevel.BASIC);
                return AuthResult.Fail("로그인 실패: 라이선스 정보 형식이 잘못되었습니다.");
            }

            // licenseJson is always an indented re-serialization, whatever form the server used.
            string licenseJson = license.ToString(Formatting.Indented);
            Debug.LogMessage("WB_Auth", "license json=" + licenseJson, Debug.DebugLevel.BASIC);

            // Parse JwtBase fields/signature for standalone signature verification.
            JwtVerifyInfo verifyInfo = LicenseSig.ParseJwtVerifyInfo(license);

            // Verification is requested only by an explicit true; a missing or null flag counts as
            // not requested, and the mode stays "disabled".
            bool signatureVerifyRequested = license.Value<bool?>("signature_verify") == true;
            Debug.LogMessage("WB_Auth", "signature_verify=" + signatureVerifyRequested.ToString(), Debug.DebugLevel.BASIC);

            bool signatureVerified = false;
            string signatureMode = "disabled";

            if (signatureVerifyRequested)
            {
                signatureMode = "standalone_required";

                // Verification needs both a signature and the signed data; if either is absent,
                // the login fails instead of skipping the check.
                if (!verifyInfo.HasSignature || verifyInfo.DataBase64Url == null)
                {
                    Debug.LogMessage("WB_Auth", "Standalone signature verification required but data/sig missing.", Debug.DebugLevel.BASIC);
                    return AuthResult.Fail("로그인 실패: 라이선스 서명 데이터가 없습니다.");
                }

                // Checks the base64url data against the base64url signature; the failure reason
                // goes only to the log, not to the user message.
                var vr = LicenseSig.Verify(verifyInfo.DataBase64Url, verifyInfo.SigBase64Url);
                if (!vr.Ok)
                {
                    Debug.LogMessage("WB_Auth", "Standalone signature verification failed: " + vr.Reason, Debug.DebugLevel.BASIC);
                    return AuthResult.Fail("로그인 실패: 라이선스 서명 검증 실패");
                }

                signatureVerified = true;
                Debug.LogMessage("WB_Auth", "Standalone signature verification OK", Debug.DebugLevel.BASIC);
            }

            Debug.LogMessage("WB_Auth", "Login succeeded", Debug.DebugLevel.BASIC);
            // verifyReason carries the mode ("disabled" or "standalone_required"), and verified is
            // true only after the check passed; the JWT fields come from verifyInfo whether or not
            // verification ran.
            return AuthResult.Ok(
                success: true,
                message: message ?? "",
                licenseJson: licenseJson,
                verified: signatureVerified,
                verifyReason: signatureMode,
                jwtId: verifyInfo.JwtId,
                jwtIssUnix: verifyInfo.JwtIssUnix,
                jwtExpUnix: verifyInfo.JwtExpUnix,
                jwtAlg: verifyInfo.JwtAlg,
                jwtKid: verifyInfo.JwtKid
            );
        }

        /// <summary>
        /// This method is not async, so it throws synchronously to any caller instead of returning
        /// a faulted task.
        /// </summary>
        private static Task<AuthResult> LoginWithTokenInternalAsync(string serverUrl, string token, string machineId)
        {
            throw new NotSupportedException("3.x 서버에는 라이선스 권위자 엔드포인트가 없습니다. 로그인 응답의 라이선스·서명(JwsLicense 검증)만 사용합니다.");
        }

        /// <summary>
        /// Because this wrapper is async, the NotSupportedException thrown by
        /// RefreshTokenInternalAsync is captured in the returned task and surfaces on await, not at
        /// the call itself.
        /// </summary>
        public static async Task<AuthResult> RefreshTokenAsync(string serverUrl, string token)
        {
            return await RefreshTokenInternalAsync(serverUrl, token).ConfigureAwait(false);
        }

        private static Task<AuthResult> RefreshTokenInternalAsync(string serverUrl, string token)
        {
            throw new NotSupportedException(
                "토큰 기반 refresh는 Worker에서 끝납니다. 로그인할 때 username과 password를 저장해 두고, 만료 시 ChangePassword와 같은 "
                + "password·new_password로 /api/v2/password/change 를 호출한 뒤 /api/v2/login 을 다시 호출하세요 (TokenStore.EnsureValidLicenseAsync).");
        }

        public static async Task<AuthResult> LogoutAsync(string serverUrl, string token, string machineId)
        {
            return await LogoutInternalAsync(serverUrl, token, machineId).ConfigureAwait(false);
        }

        private static Task<AuthResult> LogoutInternalAsync(string serverUrl, string token, string machineId)
        {
            // No request is made and every argument is ignored; the result is always success with
            // an empty license JSON.
            return Task.FromResult(AuthResult.Ok(success: true, message: "", licenseJson: ""));
        }

        public static async Task<AuthResult> ChangePasswordAsync(string serverUrl, string token, string machineId, string oldPassword, string newPassword)
        {
            return await ChangePasswordInternalAsync(serverUrl, token, machineId, oldPassword, newPassword).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the old and new password to /api/v2/password/change, and returns Fail for
        /// connection, read, status or JSON problems and Ok otherwise.
        /// </summary>
        private static async Task<AuthResult> ChangePasswordInternalAsync(string serverUrl, string token, string machineId, string oldPassword, string newPassword)
        {
            Console.WriteLine(">>> ChangePasswordInternalAsync serverUrl=" + (serverUrl ?? ""));
            Debug.LogMessage("WB_Auth", "ChangePassword called", Debug.DebugLevel.BASIC);
            Debug.LogMessage("WB_Auth", "serverUrl=" + (serverUrl ?? ""), Debug.DebugLevel.BASIC);

            System.Net.Http.HttpResponseMessage response;
            try
            {
                var bodyObj = new Newtonsoft.Json.Linq.JObject();
                // Null arguments are sent as empty strings, so the server, not this method,
                // decides whether they are acceptable.
                bodyObj["token"] = token ?? "";
                bodyObj["password"] = oldPassword ?? "";
                bodyObj["new_password"] = newPassword ?? "";
                bodyObj["machine_id"] = "";

                string json = bodyObj.ToString(Newtonsoft.Json.Formatting.None);

                System.Net.Http.HttpContent content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                System.Net.Http.HttpClient client = GetSharedHttpClient();
                // A null serverUrl throws here inside the try, and the exception is reported as a
                // connection failure.
                response = await client.PostAsync(serverUrl.TrimEnd('/') + "/api/v2/password/change", content).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Debug.LogMessage("WB_Auth", "HTTP exception: " + ex.GetType().Name + ": " + ex.Message, Debug.DebugLevel.BASIC);
                return AuthResult.Fail("비밀번호 변경 실패: 서버에 연결할 수 없습니다. (" + ex.Message + ")");
            }

            string text;
            try
            {
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Debug.LogMessage("WB_Auth", "HTTP read exception: " + ex.GetType().Name + ": " + ex.Message, Debug.DebugLevel.BASIC);
                return AuthResult.Fail("비밀번호 변경 실패: 서버 응답을 읽을 수 없습니다.");
            }

            if (!response.IsSuccessStatusCode)
            {
                // 본문에 username/서버 변경 여부 등 단서가 있을 수 있으므로 그대로 표시한다.
                string body = (text ?? "").Replace("\r", " ").Replace("\n", " ");
                // A non-empty error body is shown in place of the status code, for example "HTTP
                // 500" appears only when the body is empty; bodies longer than 180 characters are
                // cut and end in "...".
                if (body.Length > 180) body = body.Substring(0, 180) + "...";
                return AuthResult.Fail(string.IsNullOrEmpty(body)
                    ? "비밀번호 변경 실패: HTTP " + ((int)response.StatusCode).ToString()
                    : "비밀번호 변경 실패: " + body);
            }

            JToken parsed;
            // A null body is parsed as "{}", which then counts as success with an empty message.
            try { parsed = JToken.Parse(text ?? "{}"); }
            catch { return AuthResult.Fail("비밀번호 변경 실패: 서버 응답이 JSON이 아닙니다."); }

            if (!(parsed is JObject root))
            {
                return AuthResult.Fail("비밀번호 변경 실패: 서버 응답이 잘못되었습니다.");
            }

            // Unlike login, these lookups are case-sensitive and success is optional: only an
            // explicit false fails, so a body without "success" is treated as a completed change.
            string message = root.Value<string>("message") ?? "";
            // 200 이라도 본문이 success=false 이면 서버가 변경을 거절한 것이다.
            if (root.Value<bool?>("success") == false)
                return AuthResult.Fail("비밀번호 변경 실패: " + message);
            Debug.LogMessage("WB_Auth", "response success=true message=" + message, Debug.DebugLevel.BASIC);

            // licenseJson is empty because the password change response carries no license.
            return AuthResult.Ok(success: true, message: message, licenseJson: "");
        }
    }
}
