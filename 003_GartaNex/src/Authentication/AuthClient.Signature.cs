/*
 * Checks that an HTTP response body was signed with a fixed RSA public key.
 * VerifyResponseSignature takes the first x-signature header value and decodes it as standard
 * base64. It passes that signature and the UTF-8 body bytes to VerifySignature, which builds the
 * key through DecodeBase64Url and checks a SHA-256 signature. Every failure path returns false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Authentication
{
    public static partial class AuthClient
    {
        private static byte[] DecodeBase64Url(string base64)
        {
            var v = base64.Replace('-', '+').Replace('_', '/');
            // Base64url omits padding, so a remainder of 2 gets "==" and 3 gets "="; "AQAB" has
            // length 4 and needs none. A remainder of 1 is left for FromBase64String to reject.
            switch (v.Length % 4)
            {
                case 2:
                    v += "==";
                    break;
                case 3:
                    v += "=";
                    break;
            }
            return Convert.FromBase64String(v);
        }

        private static bool VerifySignature(byte[] data, byte[] sig)
        {
            try
            {
                using (var csp = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    csp.ImportParameters(new System.Security.Cryptography.RSAParameters
                    {
                        Modulus = DecodeBase64Url("..."),
                        Exponent = DecodeBase64Url("AQAB")
                    });
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                        return csp.VerifyData(data, sha256, sig);
                }
            }
            catch (Exception)
            {
            }
            // Any exception from key import or verification ends here as false.
            return false;
        }

        private static bool VerifyResponseSignature(HttpResponseMessage resp, string body)
        {
            try
            {
                string v = null;
                IEnumerable<string> values;
                if (resp == null || !resp.Headers.TryGetValues("x-signature", out values))
                    return false;
                // Only the first header value is used, and later ones are ignored.
                foreach (var value in values)
                {
                    v = value;
                    break;
                }
                if (!string.IsNullOrEmpty(v))
                {
                    byte[] sig = Convert.FromBase64String(v);
                    // A null body is verified as zero bytes.
                    return VerifySignature(Encoding.UTF8.GetBytes(body ?? string.Empty), sig);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
