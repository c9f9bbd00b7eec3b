/*
 * Checks that update manifest values were signed with the embedded RSA public key, and computes
 * SHA-256 digests as lowercase hex, the same case the signed payload uses. VerifyManifestSignature
 * builds the signed text, decodes the signature and passes both to RsaVerify, which rebuilds the
 * key from its Base64Url constants through Base64UrlDecode. The verification and hashing methods
 * catch exceptions and report failure as false or null.
 */
namespace GartaNex.Entry
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    internal static class UpdateCrypto
    {
        // hard-coded RSA public key (RSA-SHA256).
        private const string PublicKeyN = "z87KPAeKPUu0_YalqNXHoTMoedeWEF0GRBNEhAjXZGPUJGGFPfzB9C438Vmmhq_DKqSB6RlrXcfVrdsTXfrUgGnh1imYxv-1xX-ZopSFyVbbCUpSebdXd5lfTCapmPUwxDEUd8aWvLbHw28yhOM4ApfkGubYDVLcDfUbUvONCQaZmzNx0RABbn9MwsLOMobeSHgsXLwF853G3I14wSxG59nFl9KsPR7rCgMLkIB6YmcOumZzbLsCj7i749SAYl44qQkqrG_RoMltrZOfuWoVyffnKj0NIkcLObyP_U-YSR3QtqnirEa25_k0v886n1EizJeKZClbVMvCb_mBUi3tJQ";
        private const string PublicKeyE = "AQAB";

        /// <summary>
        /// Maps the URL-safe alphabet back to standard Base64 and restores the stripped padding: a
        /// 6-character input has remainder 2 and gets "==" appended. Null is treated as empty, and
        /// a remainder of 1 is left as is, so FromBase64String throws.
        /// </summary>
        internal static byte[] Base64UrlDecode(string s)
        {
            string t = (s ?? String.Empty).Replace('-', '+').Replace('_', '/');
            int pad = t.Length % 4;
            if (pad == 2) t += "==";
            else if (pad == 3) t += "=";
            return Convert.FromBase64String(t);
        }

        internal static bool RsaVerify(byte[] data, byte[] signature)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Base64UrlDecode(PublicKeyN),
                        Exponent = Base64UrlDecode(PublicKeyE)
                    });
                    // VerifyData hashes the data itself with SHA-256, so callers pass the raw
                    // payload rather than a digest.
                    using (SHA256 sha = SHA256.Create())
                        return rsa.VerifyData(data, sha, signature);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// verifies the rsa signature over the canonical string "version|size|sha256".
        /// returns false on missing signature or verification failure.
        /// </summary>
        internal static bool VerifyManifestSignature(string version, long size, string sha256Hex, string signatureB64)
        {
            try
            {
                if (String.IsNullOrEmpty(signatureB64)) return false;
                // For version "1.2", size 1024 and digest "AB12" the signed text is
                // "1.2|1024|ab12". The digest is lowercased, so hex case does not matter, and a
                // null digest becomes empty.
                string payloadSource = version + "|" + size + "|" + (sha256Hex ?? String.Empty).ToLowerInvariant();
                byte[] payload = Encoding.UTF8.GetBytes(payloadSource);
                // Standard Base64 is expected here; malformed text throws and is caught below as
                // false.
                byte[] sig = Convert.FromBase64String(signatureB64);
                return RsaVerify(payload, sig);
            }
            catch { return false; }
        }

        internal static string Sha256Hex(byte[] data)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(data);
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    // "x2" writes two lowercase hex digits per byte, so a 32-byte hash gives 64
                    // characters.
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { }
            // Reached only when hashing throws, for example on null data.
            return null;
        }
    }
}
