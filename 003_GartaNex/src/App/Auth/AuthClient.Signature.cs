/*
 * Checks that an HTTP response body carries a valid RSA signature. VerifyResponseSignature takes
 * the first x-signature header value, decodes it as standard Base64, and passes it with the UTF-8
 * bytes of the body to VerifyRsaSignature. That method builds a fixed public key from
 * DecodeBase64Url and verifies a SHA-256 signature. A missing response, a missing header or any
 * exception yields false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace App.Auth
{
    public static partial class AuthClient
    {
        private static byte[] DecodeBase64Url(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, so a remainder of 2 gets two '=' and 3 gets one; for
            // example, 6 characters become 8. A remainder of 1 is left unchanged, so
            // FromBase64String throws.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }
            return Convert.FromBase64String(base64);
        }

        private static bool VerifyRsaSignature(byte[] data, byte[] signature)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = DecodeBase64Url(""),
                        Exponent = DecodeBase64Url("AQAB")
                    });
                    using (var sha256 = SHA256.Create())
                    {
                        // VerifyData hashes data with SHA-256 itself before checking it against
                        // the signature.
                        return rsa.VerifyData(data, sha256, signature);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool VerifyResponseSignature(HttpResponseMessage response, string body)
        {
            try
            {
                if (response == null)
                {
                    return false;
                }

                string signature = null;
                IEnumerable<string> values;
                if (response.Headers.TryGetValues("x-signature", out values))
                {
                    // Only the first header value is kept, and any later values are ignored.
                    foreach (string value in values)
                    {
                        signature = value;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(signature))
                {
                    return false;
                }

                // The header is decoded as standard Base64, not base64url.
                byte[] signatureBytes = Convert.FromBase64String(signature);
                // A null body is verified as zero bytes.
                return VerifyRsaSignature(Encoding.UTF8.GetBytes(body ?? string.Empty), signatureBytes);
            }
            catch
            {
                return false;
            }
        }
    }
}
