/*
 * These tests cover signing up, signing in and token refusal against the shared server. They check
 * both the raw exception messages and the wording ApiClient.HumanizeError and CurrentError give
 * for them. Blocking calls surface server errors inside AggregateException, while awaited calls
 * throw the WebException directly.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Cydalor.Tests
{
    [Collection("server")]
    public class ClientTests
    {
        readonly StandInServer server;
        public ClientTests(StandInServer server) { this.server = server; }

        [Fact]
        public void ASignedUpAccountGetsItsEventsAndAWrongTokenIsRefused()
        {
            var client = server.NewAccount();
            var state = client.Get<Batch>("GET", "/api/events", null).Result;
            Assert.Empty(state.events);
            // This token was never issued by the server, so every call made with it is refused.
            var stranger = new Client(server.Address, "nope");
            var refused = Assert.Throws<System.AggregateException>(() => stranger.Get<Batch>("GET", "/api/events", null).Result);
            // The inner exception's message is the server's own error text.
            Assert.Equal("请先登录", refused.InnerException.Message);
        }

        [Fact]
        public async Task SignInGivesATokenAndTheAccountStateAndAWrongPasswordIsRefused()
        {
            // A new GUID name per run keeps this account from colliding with accounts made by
            // other tests on the same server.
            string name = "t" + Guid.NewGuid().ToString("N"), token, data, again, state;
            var session = new Client(server.Address, "");
            // The name is registered with a leading space. The later login without it succeeds
            // only because that space is dropped when the account is made.
            await session.Register(" " + name, "password-123", "AB12", out token, out data);
            await session.Login(name, "password-123", out again, out state);
            var remote = await new Client(server.Address, again).Get<Batch>("GET", "/api/events", null);
            // The account state returned by Login is checked against a live fetch made with the
            // new token: same event count, revision and quota.
            var given = Client.Json.Deserialize<Batch>(state);
            Assert.NotNull(given.events);
            Assert.Equal(remote.events.Count, given.events.Count);
            Assert.Equal(remote.revision, given.revision);
            Assert.Equal(remote.quota, given.quota);
            // Each sign-in issues a new token, so the register and login tokens differ.
            Assert.NotEqual(token, again);
            // The task is created first and awaited inside ThrowsAsync. The out token is left null
            // when the password is wrong.
            var login = session.Login(name, "password-321", out token, out data);
            var refused = await Assert.ThrowsAsync<WebException>(() => login);
            Assert.Equal("用户名或密码不正确。", refused.Message);
            Assert.Equal("用户名或密码不正确。", ApiClient.HumanizeError(refused));
            Assert.Null(token);
        }

        [Fact]
        public async Task RevokingExternalAccessEndsTheToken()
        {
            var client = server.NewAccount();
            await client.RevokeExternalAccess();
            var refused = await Assert.ThrowsAsync<WebException>(() => client.Get<Batch>("GET", "/api/events", null));
            Assert.Equal("请先登录", refused.Message);
        }

        [Fact]
        public async Task CurrentErrorReadsTheServersErrorAndNothingFromASuccess()
        {
            var client = server.NewAccount();
            // The first logout succeeds, so CurrentError gives null. The second uses the ended
            // token and yields the server's error text.
            Assert.Null(await ApiClient.CurrentError(await client.PostAsync("/api/logout")));
            Assert.Equal("请先登录", await ApiClient.CurrentError(await client.PostAsync("/api/logout")));
        }

        [Fact]
        public async Task AnUnreachableServerIsReportedAsAConnectionFailure()
        {
            // Binding to port 0 gets a free port, and stopping the listener at once leaves nothing
            // listening there, so the connection is refused.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            var failure = await Record.ExceptionAsync(() => new Client("http://127.0.0.1:" + port, "").GetAsync("/api/events"));
            Assert.Equal("无法连接服务器，请检查网络后重试。", ApiClient.HumanizeError(failure));
        }
    }
}
