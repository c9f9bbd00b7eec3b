/*
 * Holds the outcome of an authentication attempt: its status, a token and expiry, account and CAD
 * expiry dates, and the bound machines. Ok and Fail build the two common shapes, and callers fill
 * any other fields themselves.
 */
using System;
using System.Collections.Generic;
 
namespace AlneVia
{
    /// <summary>多机绑定列表里的一台电脑</summary>
    public sealed class MachineInfo
    {
        /// <summary>
        /// Each bound machine keeps its first and last seen times in UTC.
        /// </summary>
        public string MachineId;
        public DateTime FirstSeenUtc;
        public DateTime LastSeenUtc;
    }

    public sealed class AuthResult
    {
        public AuthStatus Status;
        public string Token;
        public DateTime ExpiresAtUtc;
        public DateTime? AccountExpiresAtUtc;
        public string Username;
        public string ErrorMessage;
        public DateTime CreatedAtUtc;
        /// <summary>允许绑定的电脑数量</summary>
        public int MaxMachines;
        /// <summary>绑定的机器列表</summary>
        public List<MachineInfo> Machines;

        /// <summary>CAD 账号到期时间；无此信息时为 null。</summary>
        public DateTime? CadExpiresAtUtc;

        /// <summary>
        /// Ok fills only Status, Token, the two expiries and Username. CreatedAtUtc stays
        /// DateTime.MinValue, MaxMachines stays 0, and Machines and CadExpiresAtUtc stay null until
        /// the caller sets them.
        /// </summary>
        public static AuthResult Ok(string token, DateTime expiresAtUtc, string username, DateTime? accountExpiresAtUtc = null)
        {
            return new AuthResult
            {
                Status = AuthStatus.Success,
                Token = token,
                ExpiresAtUtc = expiresAtUtc,
                AccountExpiresAtUtc = accountExpiresAtUtc,
                Username = username
            };
        }

        /// <summary>
        /// Fail sets only the status and message. Token stays null and the dates stay at their
        /// defaults, so callers should check Status before reading them.
        /// </summary>
        public static AuthResult Fail(AuthStatus status, string message)
        {
            return new AuthResult
            {
                Status = status,
                ErrorMessage = message
            };
        }
    }
}
