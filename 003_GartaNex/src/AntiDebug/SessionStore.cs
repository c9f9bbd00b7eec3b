using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AntiDebug
{
    public static class SessionStore
    {
        private const int SessionVersion = 1;
        // GartaNex.ini key ServerUrl points the client at another server; read on every use.
        public static string BaseUrl => GartaNex.GartaNexSettings.GetString("ServerUrl", "https://auth.example");
        public static readonly TimeSpan VerifyInterval = TimeSpan.FromHours(24.0);
        public static readonly TimeSpan GraceWindow = TimeSpan.FromHours(72.0);
        public static readonly TimeSpan RefreshWindow = TimeSpan.FromMinutes(2.0);
        public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5.0);
        public static string SessionFileName = "auth-session.xml";
        private static readonly string ProtectedPrefix = "dpapi:";
        private static string cachedMachineId;
        private static string cachedBoardSerial;
        public static event System.Action SessionInvalidated;
        /// <summary>
        /// Any exception from the bootstrap call is swallowed, so the type initializer never fails.
        /// </summary>
        static SessionStore()
        {
            try
            {
                SecureBootstrap.mn();
            }
            catch
            {
            }
        }
        public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "AlneVia");
        public static string SessionFilePath => Path.Combine(AppDataFolder, SessionFileName);
        public static string AuthLogPath => Path.Combine(AppDataFolder, "auth.log");
        public static string PepperFilePath => Path.Combine(AppDataFolder, "auth-pepper.bin");
        /// <summary>
        /// Returns the registry MachineGuid, trimmed, when present. Otherwise it returns
        /// "fallback-" plus the lowercase hex SHA-256 of "MachineName|UserName", which is 64 hex
        /// characters. If hashing throws, it returns "fallback-" plus a random GUID, which differs
        /// between processes. The first result is cached for the process lifetime.
        /// </summary>
        public static string GetMachineId()
        {
            if (!string.IsNullOrEmpty(cachedMachineId))
            {
                return cachedMachineId;
            }
            try
            {
                using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    object value;
                    if (registryKey == null)
                    {
                        value = null;
                    }
                    else
                    {
                        object result = registryKey.GetValue("MachineGuid");
                        value = result;
                    }
                    object obj = value;
                    string text;
                    if (obj == null)
                    {
                        text = null;
                    }
                    else
                    {
                        string result = Convert.ToString(obj);
                        text = result;
                    }
                    string text3 = text;
                    if (!string.IsNullOrWhiteSpace(text3))
                    {
                        cachedMachineId = text3.Trim();
                        return cachedMachineId;
                    }
                }
            }
            catch
            {
            }
            try
            {
                // A null machine or user name becomes "", so the hashed input always has the "|"
                // separator.
                string text4 = (Environment.MachineName ?? string.Empty) + "|" + (Environment.UserName ?? string.Empty);
                using (SHA256 sHA = SHA256.Create())
                {
                    byte[] array = sHA.ComputeHash(Encoding.UTF8.GetBytes(text4));
                    StringBuilder stringBuilder = new StringBuilder(array.Length * 2);
                    byte[] array2 = array;
                    int num = 0;
                    while (true)
                    {
                        int num2 = num;
                        int num3 = array2.Length;
                        if (num2 >= num3)
                        {
                            break;
                        }
                        byte b = array2[num];
                        stringBuilder.Append(b.ToString("x2"));
                        num++;
                    }
                    cachedMachineId = "fallback-" + stringBuilder.ToString();
                }
            }
            catch
            {
                string text5 = "fallback-";
                Guid guid = Guid.NewGuid();
                cachedMachineId = text5 + guid.ToString("N");
            }
            return cachedMachineId;
        }
        /// <summary>
        /// Returns the first non-blank baseboard serial, trimmed. If the query fails or finds none,
        /// it caches and returns "". The null check at the top, not an emptiness check, stops an
        /// empty result from re-running the WMI query.
        /// </summary>
        public static string GetBoardSerial()
        {
            if (cachedBoardSerial != null)
            {
                return cachedBoardSerial;
            }
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    using (ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectSearcher.Get().GetEnumerator())
                    {
                        while (managementObjectEnumerator.MoveNext())
                        {
                            ManagementObject managementObject = (ManagementObject)managementObjectEnumerator.Current;
                            object obj = managementObject["SerialNumber"];
                            string text;
                            if (obj == null)
                            {
                                text = null;
                            }
                            else
                            {
                                string result = Convert.ToString(obj);
                                text = result;
                            }
                            string text2 = text;
                            if (!string.IsNullOrWhiteSpace(text2))
                            {
                                cachedBoardSerial = text2.Trim();
                                return cachedBoardSerial;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            cachedBoardSerial = string.Empty;
            return cachedBoardSerial;
        }
        /// <summary>
        /// Returns null for any missing, malformed, undecryptable, unsigned, tampered or
        /// time-inconsistent cache. It never throws, and a null result means "not signed in".
        /// </summary>
        public static TaskRecord LoadSession()
        {
            try
            {
                string text = SessionFilePath;
                if (!File.Exists(text))
                {
                    return null;
                }
                XElement xElement = XElement.Load(text);
                if (xElement == null)
                {
                    return null;
                }
                if (xElement.Name != "AuthSession")
                {
                    return null;
                }
                // XML element names map onto TaskRecord members whose names differ. For example,
                // LastSeenUtc goes to ExpiresAt and IntegrityHash goes to Notes. SaveSession uses
                // the same mapping.
                TaskRecord session = new TaskRecord
                {
                    Code = (string)xElement.Element("Token"),
                    Title = (string)xElement.Element("Username"),
                    Description = (string)xElement.Element("ServerUrl"),
                    CreatedAt = ParseDate((string)xElement.Element("ExpiresAtUtc")),
                    ModifiedAt = ParseOptionalDate((string)xElement.Element("AccountExpiresAtUtc")),
                    CompletedAt = ParseOptionalDate((string)xElement.Element("CadExpiresAtUtc")),
                    StartedAt = ParseDate((string)xElement.Element("LastVerifyUtc")),
                    Notes = (string)xElement.Element("IntegrityHash"),
                    ExpiresAt = ParseDate((string)xElement.Element("LastSeenUtc"))
                };
                if (string.IsNullOrEmpty(session.Code))
                {
                    return null;
                }
                // Tokens saved with the "dpapi:" prefix are base64 of a blob bound to this
                // machine. A failed decode, including a copy from another machine, yields null and
                // the record is rejected.
                if (session.Code.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
                {
                    string text3;
                    try
                    {
                        text3 = NativeAuthenticator.DecodeBlobToString(Convert.FromBase64String(session.Code.Substring(ProtectedPrefix.Length)));
                    }
                    catch
                    {
                        text3 = null;
                    }
                    if (string.IsNullOrEmpty(text3))
                    {
                        LogMessage("缓存 token 解密失败（跨机器复制或已损坏），按未登录处理");
                        return null;
                    }
                    session.Code = text3;
                }
                else if (string.IsNullOrEmpty(session.Notes))
                {
                    LogMessage("缓存缺少签名（旧版缓存），按未登录处理，需重新登录一次");
                    return null;
                }
                // The signature is checked against the decrypted token, matching what SaveSession
                // signed. The comparison ignores case, and a null hash always fails.
                string text4 = ComputeIntegrityHash(session);
                if (text4 == null || !string.Equals(text4, session.Notes, StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage("缓存被篡改或跨机器复制（验签失败），按未登录处理");
                    return null;
                }
                // Rollback check: LastSeenUtc is only ever moved forward on save, so a current
                // clock more than ClockSkew behind it means the clock was set back. With
                // LastSeenUtc 10:00, a clock reading 09:54 is rejected and 09:56 is accepted. A
                // MinValue (missing) timestamp skips the check.
                if (session.ExpiresAt > DateTime.MinValue && DateTime.UtcNow < session.ExpiresAt - ClockSkew)
                {
                    LogMessage("检测到系统时钟回拨（LastSeenUtc=" + session.ExpiresAt.ToString("u") + "），按未登录处理");
                    return null;
                }
                // A last-verify time more than ClockSkew in the future cannot have come from a
                // save on this clock, so the record is treated as forged. A missing value
                // (MinValue) skips this check.
                if (session.StartedAt > DateTime.MinValue && session.StartedAt > DateTime.UtcNow + ClockSkew)
                {
                    LogMessage("检测到未来时间戳（LastVerifyUtc=" + session.StartedAt.ToString("u") + "，伪造缓存），按未登录处理");
                    return null;
                }
                return session;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Swallows every failure, so callers cannot tell whether the file was written. A null
        /// record writes nothing.
        /// </summary>
        public static void SaveSession(TaskRecord a)
        {
            try
            {
                if (a == null)
                {
                    return;
                }
                DateTime utcNow = DateTime.UtcNow;
                // LastSeenUtc only moves forward. A value already ahead of now is kept, so a
                // briefly backward clock cannot pull it down and defeat the rollback check on the
                // next load.
                a.ExpiresAt = a.ExpiresAt > utcNow ? a.ExpiresAt : utcNow;
                // The hash must be computed after LastSeenUtc is updated and over the plaintext
                // token, because BuildSignaturePayload covers both and LoadSession recomputes it
                // the same way after decrypting.
                a.Notes = ComputeIntegrityHash(a);
                // A null hash triggers one retry after deleting the pepper file. If it is still
                // null, nothing is written, so an unsigned cache never replaces the file.
                if (a.Notes == null)
                {
                    try
                    {
                        File.Delete(PepperFilePath);
                    }
                    catch
                    {
                    }
                    a.Notes = ComputeIntegrityHash(a);
                    if (a.Notes == null)
                    {
                        return;
                    }
                }
                // If protecting the token fails or returns null, the plaintext token is written
                // instead. LoadSession accepts such a record only when it carries a signature.
                string text = a.Code ?? string.Empty;
                if (!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        byte[] array = NativeAuthenticator.ReadProtectedBlob(text);
                        if (array != null)
                        {
                            text = ProtectedPrefix + Convert.ToBase64String(array);
                        }
                    }
                    catch
                    {
                    }
                }
                string text2 = SessionFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(text2));
                XElement xElement = new XElement("AuthSession", new object[]
                {
                        new XAttribute("version", SessionVersion),
                        new XElement("Token", text),
                        new XElement("ExpiresAtUtc", FormatDate(a.CreatedAt)),
                        new XElement("AccountExpiresAtUtc", (a.ModifiedAt != null) ? FormatDate(a.ModifiedAt.Value) : string.Empty),
                        new XElement("CadExpiresAtUtc", (a.CompletedAt != null) ? FormatDate(a.CompletedAt.Value) : string.Empty),
                        new XElement("LastVerifyUtc", FormatDate(a.StartedAt)),
                        new XElement("LastSeenUtc", FormatDate(a.ExpiresAt)),
                        new XElement("Username", a.Title ?? string.Empty),
                        new XElement("ServerUrl", a.Description ?? string.Empty),
                        new XElement("IntegrityHash", a.Notes ?? string.Empty)
                });
                xElement.Save(text2);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The file is deleted before subscribers run, so a handler that calls LoadSession sees no
        /// session. Exceptions from handlers are swallowed.
        /// </summary>
        public static void RaiseInvalidated()
        {
            DeleteSessionFile();
            try
            {
                System.Action action = SessionInvalidated;
                if (action != null)
                {
                    action();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// A missing file or a failed delete is ignored.
        /// </summary>
        public static void DeleteSessionFile()
        {
            try
            {
                string text = SessionFilePath;
                if (File.Exists(text))
                {
                    File.Delete(text);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// A token is present and the session expiry (CreatedAt) lies in the future.
        /// </summary>
        public static bool IsTokenValid(TaskRecord a)
        {
            return a != null && !string.IsNullOrEmpty(a.Code) && a.CreatedAt > DateTime.UtcNow;
        }
        /// <summary>
        /// No account expiry (ModifiedAt null) means permanent; otherwise it must lie in the future.
        /// </summary>
        public static bool IsAccountActive(TaskRecord a)
        {
            return a != null && (a.ModifiedAt == null || a.ModifiedAt.Value > DateTime.UtcNow);
        }
        public static void LogMessage(string a)
        {
        }
        /// <summary>
        /// MinValue is written as an empty string. ParseDate turns "" back into MinValue, so the
        /// value round-trips.
        /// </summary>
        private static string FormatDate(DateTime a)
        {
            if (!(a <= DateTime.MinValue))
            {
                return a.ToString("o");
            }
            return string.Empty;
        }
        /// <summary>
        /// Parses round-trip ("o") text and normalizes to UTC. Empty or unparseable input gives
        /// MinValue rather than throwing.
        /// </summary>
        private static DateTime ParseDate(string a)
        {
            DateTime result;
            if (!string.IsNullOrEmpty(a) && DateTime.TryParse(a, null, DateTimeStyles.RoundtripKind, out result))
            {
                return result.ToUniversalTime();
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Treats MinValue as absent, which matches the empty elements SaveSession writes for null
        /// dates.
        /// </summary>
        private static DateTime? ParseOptionalDate(string a)
        {
            DateTime b = ParseDate(a);
            if (b <= DateTime.MinValue)
            {
                return null;
            }
            return new DateTime?(b);
        }
        /// <summary>
        /// Field order and the "|" separator must stay identical between save and load, or every
        /// existing cache fails verification. FormatDate maps MinValue and absent dates to "", so
        /// they sign the same as empty elements.
        /// </summary>
        internal static string BuildSignaturePayload(TaskRecord a)
        {
            return string.Join("|", new string[]
            {
                a.Code ?? string.Empty,
                FormatDate(a.CreatedAt),
                (a.ModifiedAt == null) ? string.Empty : FormatDate(a.ModifiedAt.Value),
                (a.CompletedAt == null) ? string.Empty : FormatDate(a.CompletedAt.Value),
                FormatDate(a.StartedAt),
                FormatDate(a.ExpiresAt),
                a.Title ?? string.Empty,
                a.Description ?? string.Empty
            });
        }
        /// <summary>
        /// Returns null on null input or on any exception. Callers treat null as "cannot sign"
        /// (SaveSession) or as a failed check (LoadSession).
        /// </summary>
        private static string ComputeIntegrityHash(TaskRecord a)
        {
            string result;
            try
            {
                if (a == null)
                {
                    result = null;
                }
                else
                {
                    result = NativeAuthenticator.GetMachineId(BuildSignaturePayload(a));
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }

    }
}
