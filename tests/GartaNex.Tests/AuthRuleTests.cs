using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using AlneVia;
using AntiDebug;
using App.Auth;
using Xunit;

namespace GartaNex.Tests
{
    /// <summary>The rules the licence gate rests on: the session cache and the client's reading of replies.</summary>
    public class AuthRuleTests : IDisposable
    {
        /// <summary>
        /// Deleting the session file before and after each test keeps a cached session from leaking
        /// between tests.
        /// </summary>
        public AuthRuleTests() => SessionStore.DeleteSessionFile();
        public void Dispose() => SessionStore.DeleteSessionFile();

        /// <summary>
        /// CreatedAt acts as the token's end and ModifiedAt as the account's end; StartedAt is the
        /// last verify and must not lie in the future.
        /// </summary>
        private static TaskRecord Session() => new TaskRecord
        {
            Code = "header.payload.sig", Title = "someone", Description = "http://127.0.0.1:1",
            CreatedAt = DateTime.UtcNow.AddDays(1), ModifiedAt = DateTime.UtcNow.AddDays(30), StartedAt = DateTime.UtcNow,
        };

        [Fact]
        public void SessionRoundTripsWithAProtectedToken()
        {
            SessionStore.SaveSession(Session());
            // The token is never stored in plain text; the saved value carries the "dpapi:"
            // prefix.
            Assert.StartsWith("dpapi:", (string)XElement.Load(SessionStore.SessionFilePath).Element("Token"));
            var loaded = SessionStore.LoadSession();
            Assert.Equal("header.payload.sig", loaded.Code);
            Assert.Equal("someone", loaded.Title);
            Assert.True(SessionStore.IsTokenValid(loaded));
            Assert.True(SessionStore.IsAccountActive(loaded));
            // The token carries no signature this build can check, so the session grants nothing.
            Assert.False(NativeAuthenticator.IsAuthorized(loaded));
        }

        [Fact]
        public void TamperedHashIsRejected()
        {
            SessionStore.SaveSession(Session());
            var xml = XElement.Load(SessionStore.SessionFilePath);
            // Changing only the username breaks the stored hash, so the load gives null instead of
            // the altered session.
            xml.Element("Username").Value = "somebody-else";
            xml.Save(SessionStore.SessionFilePath);
            Assert.Null(SessionStore.LoadSession());
        }

        [Fact]
        public void ClockRollbackAndFutureLastVerifyAreRejected()
        {
            var rolledBack = Session();
            rolledBack.ExpiresAt = DateTime.UtcNow.AddHours(1);
            SessionStore.SaveSession(rolledBack);
            // Each save overwrites the same file, so the second load checks only the future
            // session.
            Assert.Null(SessionStore.LoadSession());

            var future = Session();
            future.StartedAt = DateTime.UtcNow.AddHours(1);
            SessionStore.SaveSession(future);
            Assert.Null(SessionStore.LoadSession());
        }

        [Fact]
        public void ExpiredTokenOrAccountIsNotValid()
        {
            var s = Session();
            s.CreatedAt = DateTime.UtcNow.AddMinutes(-1);
            Assert.False(SessionStore.IsTokenValid(s));
            s = Session();
            s.ModifiedAt = DateTime.UtcNow.AddMinutes(-1);
            Assert.False(SessionStore.IsAccountActive(s));
            // No account end date means the account stays active.
            s.ModifiedAt = null;
            Assert.True(SessionStore.IsAccountActive(s));
        }

        [Fact]
        public void UnsignedOrUnreachableRepliesFail()
        {
            // The unsigned login reply is read through LoginForm in AcadPluginTests; here the verify's.
            using (var server = new Server())
                Assert.Equal(AuthStatus.NetworkError, AuthClient.LoginWithTokenAsync(server.Auth.Url, "t", "m").Result.Status);
            // Nothing listens on a free port, so the connection fails and the message gets the
            // network prefix.
            var port = AuthServerStub.AuthServer.FreePort();
            var unreachable = AuthClient.LoginAsync("http://127.0.0.1:" + port, "u", "p", "m").Result;
            Assert.Equal(AuthStatus.NetworkError, unreachable.Status);
            Assert.StartsWith("网络连接失败：", unreachable.ErrorMessage);
        }
    }

    /// <summary>GartaNex.ini and the JSON codec.</summary>
    public class SettingsAndJsonTests
    {
        [Fact]
        public void IniWriteKeepsCommentsAndOtherKeys()
        {
            // The test overwrites the real ini beside the assembly, so the prior content is kept
            // and restored in finally, or the file is deleted if there was none.
            string ini = Path.Combine(Path.GetDirectoryName(typeof(GartaNexSettings).Assembly.Location), "GartaNex.ini");
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;
            try
            {
                File.WriteAllLines(ini, new[] { "; user note", "ServerUrl=\"http://127.0.0.1:9\"", "", "# another", "PreviewPointXEnabled=true" });
                // Clearing the private cache makes settings re-read the file just written; it is
                // cleared again in finally so later tests don't see these values.
                typeof(GartaNexSettings).GetField("_iniCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

                GartaNexSettings.SavePreviewSettings(false, 1);

                // Comments and blank lines stay in place, the quotes around ServerUrl are dropped,
                // the existing key changes in place and the new one is appended; a size of 1 is
                // written as 2.
                Assert.Equal(new[] { "; user note", "ServerUrl=http://127.0.0.1:9", "", "# another", "PreviewPointXEnabled=false", "PreviewPointSizePixels=2" }, File.ReadAllLines(ini));
                Assert.False(GartaNexSettings.PreviewPointXEnabled);
                Assert.Equal("http://127.0.0.1:9", SessionStore.BaseUrl);
            }
            finally
            {
                if (before != null) File.WriteAllText(ini, before); else File.Delete(ini);
                typeof(GartaNexSettings).GetField("_iniCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void MiniJsonParsesAndSerializes()
        {
            var obj = MiniJson.ParseObject("{\"a\":1.5,\"b\":[true,null,\"x\\\"y\\u4e2d\"],\"c\":{\"d\":-2}}");
            // Numbers are read through Convert because the parser's numeric type isn't fixed by
            // these checks.
            Assert.Equal(1.5, Convert.ToDouble(obj["a"]));
            var list = (List<object>)obj["b"];
            Assert.Equal(true, list[0]);
            Assert.Null(list[1]);
            Assert.Equal("x\"y中", list[2]);
            Assert.Equal(-2, Convert.ToInt32(((Dictionary<string, object>)obj["c"])["d"]));

            var again = MiniJson.ParseObject(MiniJson.Serialize(obj));
            Assert.Equal("x\"y中", ((List<object>)again["b"])[2]);
            // A top-level array or truncated input gives null rather than throwing.
            Assert.Null(MiniJson.ParseObject("[1,2]"));
            Assert.Null(MiniJson.ParseObject("{\"a\":"));
        }
    }
}
