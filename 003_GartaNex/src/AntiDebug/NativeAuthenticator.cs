using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace AntiDebug
{
    /// <summary>
    /// Local licence checks: assembly key, token protection for this user, the session's integrity
    /// hash and the evaluation of a cached session.
    /// </summary>
    public static class NativeAuthenticator
    {
        [Flags]
        public enum AuthFlags
        {
            None = 0,
            /// <summary>Last successful verify lies within SessionStore.GraceWindow.</summary>
            OfflineGrace = 1,
            /// <summary>Last successful verify lies within SessionStore.RefreshWindow.</summary>
            KickFresh = 2
        }

        /// <summary>
        /// 0 = development build (the file carries no strong-name key); otherwise the runtime's own
        /// strong-name check (mscoree) decides: 2 = the signature matches the file, 1 = it does not
        /// (tampered). Where mscoree is missing the call throws and the caller decides.
        /// </summary>
        public static int CheckKeyStatus(string assemblyPath)
        {
            byte[] key = AssemblyName.GetAssemblyName(assemblyPath).GetPublicKey();
            if (key == null || key.Length == 0) return 0;
            bool verified = false;
            return StrongNameSignatureVerificationEx(assemblyPath, true, ref verified) ? 2 : 1;
        }

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath,
            [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        // 令牌按当前用户加密（DPAPI），跨用户/跨机器复制后无法解密。
        public static byte[] ReadProtectedBlob(string text)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
        }

        public static string DecodeBlobToString(byte[] blob)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Lowercase hex HMAC-SHA256 of the payload, keyed by the pepper file (created with 32
        /// random bytes when missing), so a cache copied without its pepper fails verification.
        /// </summary>
        public static string GetMachineId(string payload)
        {
            string path = SessionStore.PepperFilePath;
            if (!File.Exists(path))
            {
                var pepper = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(pepper);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, pepper);
            }
            using (var hmac = new HMACSHA256(File.ReadAllBytes(path)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// True only when the token passes AuthClient's own signature check and neither the
        /// session nor the account has expired. A token the code cannot verify never passes.
        /// </summary>
        public static bool IsAuthorized(TaskRecord session)
        {
            return session != null
                && SessionStore.IsTokenValid(session)
                && SessionStore.IsAccountActive(session)
                && App.Auth.AuthClient.VerifySignature(session.Code);
        }

        /// <summary>
        /// IsAuthorized, plus how recent the last successful verify (StartedAt) is: OfflineGrace
        /// within SessionStore.GraceWindow, KickFresh within SessionStore.RefreshWindow.
        /// </summary>
        public static bool IsEvaluationOk(TaskRecord session, out AuthFlags flags)
        {
            flags = AuthFlags.None;
            if (!IsAuthorized(session)) return false;
            TimeSpan age = DateTime.UtcNow - session.StartedAt;
            // A last verify further in the future than the clock skew is not trusted for either flag.
            if (age < -SessionStore.ClockSkew) return true;
            if (age <= SessionStore.GraceWindow) flags |= AuthFlags.OfflineGrace;
            if (age <= SessionStore.RefreshWindow) flags |= AuthFlags.KickFresh;
            return true;
        }
    }
}
