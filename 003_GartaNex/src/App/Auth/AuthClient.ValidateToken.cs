/*
 * Validates a token against an auth server over HTTP and returns the outcome as an AuthResult.
 * LoginWithTokenAsync forwards to LoginWithTokenInternalAsync, which builds a GET URL, sends it
 * and takes success from the status code and the message from the body read by ReadContentAsync;
 * an exception becomes a failed result carrying its message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace App.Auth
{
    public static partial class AuthClient
    {
        public static async Task<AlneVia.AuthResult> LoginWithTokenAsync(string serverUrl, string token, string machineId)
        {
            return await AuthClient.LoginWithTokenInternalAsync(serverUrl, token, machineId).ConfigureAwait(false);
        }

        public static async Task<AlneVia.AuthResult> LoginWithTokenInternalAsync(string serverUrl, string token, string machineId = null)
        {
            string url = (serverUrl ?? "http://127.0.0.1:30880").TrimEnd(new char[]
            {
                '/'
            }) + "/api/auth/validate?token=" + token;
            // machineId is appended only when it is neither null nor empty.
            if (!string.IsNullOrEmpty(machineId))
            {
                url = url + "&machineId=" + machineId;
            }
            AlneVia.AuthResult result;
            // Each call creates and disposes its own client; hitting the 10-second timeout throws
            // and lands in the catch below.
            using (HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10.0)
            })
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false);
                    // IsSuccess is true only for a 2xx status; the body becomes Message either
                    // way.
                    result = new AlneVia.AuthResult
                    {
                        IsSuccess = ((response != null) ? new bool?(response.IsSuccessStatusCode) : null) == true,
                        Message = await AuthClient.ReadContentAsync(response).ConfigureAwait(false)
                    };
                }
                catch (Exception ex)
                {
                    Exception e = ex;
                    result = new AlneVia.AuthResult
                    {
                        IsSuccess = false,
                        Message = e.Message
                    };
                }
            }
            return result;
        }

        private static async Task<string> ReadContentAsync(HttpResponseMessage resp)
        {
            string result;
            try
            {
                // A missing response or content, or a failed read, yields an empty string instead
                // of an exception.
                if (resp == null || resp.Content == null)
                {
                    result = string.Empty;
                }
                else
                {
                    result = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                result = string.Empty;
            }
            return result;
        }
    }
}
