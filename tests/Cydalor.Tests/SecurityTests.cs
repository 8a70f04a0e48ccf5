/*
 * These tests check account security through Client on the shared server. SignIn registers or logs
 * in a new session and stores its token, so one account can hold several sessions at once. The
 * tests read the security status, change the password, and end sessions and devices. They then
 * confirm that tokens are refused once ended.
 */
using System;
using System.Linq;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>Account security through Client against the stand-in server.</summary>
    [Collection("server")]
    public class SecurityTests
    {
        readonly StandInServer server;
        public SecurityTests(StandInServer server) { this.server = server; }

        Client SignIn(string name, string password, bool register)
        {
            var session = new Client(server.Address, "");
            // Register and login take the same body, and the reply's token becomes this client's
            // token.
            session.Token = session.Get<LoginResult>("POST", register ? "/api/register" : "/api/login", new { platform = "Windows", name, password, invite = "INVITE" }).Result.token;
            return session;
        }

        [Fact]
        public void TheSecurityStatusIsReadAsSecurityCenterReadsIt()
        {
            var client = server.NewAccount();
            // Sets an email address first, so the status read back has one to report.
            client.Call("POST", "/api/v1/auth/email", new { email = "me@example.org" }).Wait();
            var response = client.GetAsync("/api/v1/auth/security").Result;
            var status = Client.Json.Deserialize<SecurityStatus>(response.Content.ReadAsStringAsync().Result);
            Assert.Equal("me@example.org", status.email);
            Assert.Equal(0, status.recoveryCodes);
            Assert.False(status.mfa);
        }

        [Fact]
        public void APasswordChangeNeedsTheCurrentPasswordAndThenTheNewOneSignsIn()
        {
            var name = "p" + Guid.NewGuid().ToString("N");
            var client = SignIn(name, "first-password", true);
            // A wrong current password makes the change fail, and .Result wraps the error in an
            // AggregateException.
            var refused = Assert.Throws<AggregateException>(() => client.Get<SecurityInfo>("POST", "/api/security/change", new { action = "change", first = "wrong-password", second = "second-password" }).Result);
            Assert.Equal("当前密码不正确。", refused.InnerException.Message);
            client.Get<SecurityInfo>("POST", "/api/security/change", new { action = "change", first = "first-password", second = "second-password" }).Wait();
            Assert.NotEmpty(SignIn(name, "second-password", false).Token);
            // Once the password has changed, signing in with the old one fails.
            Assert.Throws<AggregateException>(() => SignIn(name, "first-password", false));
        }

        [Fact]
        public void SessionsListTheCurrentOneAndAnEndedSessionsTokenIsRefused()
        {
            var name = "s" + Guid.NewGuid().ToString("N");
            var client = SignIn(name, "first-password", true);
            var other = SignIn(name, "first-password", false);
            var sessions = client.Get<SecurityInfo>("POST", "/api/security/change", new { action = "list" }).Result.sessions;
            // Two sign-ins to one account give two sessions, and only the session asking is
            // flagged current.
            Assert.Equal(2, sessions.Length);
            Assert.Single(sessions, x => x.current);
            // Ends the one non-current session, which belongs to the other client, and its token
            // is refused from then on.
            client.Get<SecurityInfo>("POST", "/api/security/change", new { action = "remove", id = sessions.Single(x => !x.current).id }).Wait();
            var refused = Assert.Throws<AggregateException>(() => other.Get<Batch>("GET", "/api/events", null).Result);
            Assert.Equal("请先登录", refused.InnerException.Message);
            var third = SignIn(name, "first-password", false);
            var devices = client.Get<SecurityList>("POST", "/api/security", new { action = "list" }).Result.devices;
            // After that removal only client and third are signed in, so the single non-current
            // device is the third session, and revoking it ends that token.
            client.Get<SecurityList>("POST", "/api/security", new { action = "revoke", id = devices.Single(x => !x.current).id }).Wait();
            Assert.Throws<AggregateException>(() => third.Get<Batch>("GET", "/api/events", null).Result);
        }
    }
}
