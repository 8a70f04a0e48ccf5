using System.Net;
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
            var stranger = new Client(server.Address, "nope");
            var refused = Assert.Throws<System.AggregateException>(() => stranger.Get<Batch>("GET", "/api/events", null).Result);
            Assert.Equal("请先登录", refused.InnerException.Message);
        }
    }
}
