/*
 * Sync and local state: the rules Sync, Apply, ApplyRemote and Save rest on outside the
 * window (CalendarWindow itself does not load under Mono).
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Cydalor.Tests
{
    [Collection("server")]
    public class SyncTests
    {
        readonly StandInServer server;
        public SyncTests(StandInServer server) { this.server = server; }

        [Fact]
        public async Task AnAccountWithoutEntriesIsStillSignedInWhileAReplyWithoutEventsSignsOut()
        {
            // Sync reads GET /api/events as raw text and Apply parses it; ApplyRemote signs out
            // only when the parsed reply has no events list.
            var reply = await server.NewAccount().GetAsync("/api/events");
            var remote = Client.Json.Deserialize<RemoteSnapshot>(await reply.Content.ReadAsStringAsync());
            Assert.NotNull(remote.events);
            Assert.Empty(remote.events);
            Assert.Equal(10 * 1024 * 1024, remote.quota);
            Assert.True(remote.revision > 0);
            Assert.Null(Client.Json.Deserialize<RemoteSnapshot>("{}").events);
        }

        [Fact]
        public void AStoredSnapshotReadsBackAsTheAgendaTheNextStartShows()
        {
            // Apply stores the RemoteSnapshot itself; LoadAgenda reads the file back as a Batch.
            var stored = Client.Json.Serialize(new RemoteSnapshot { events = new List<Entry> { new Entry { id = 3, date = "2026-12-16", title = "组会", start = "09:00", end = "10:00" } }, term = new TermInfo { start = "2026-09-07", weeks = 18 }, revision = 5, used = 120, quota = 4096 });
            var agenda = Client.Json.Deserialize<Batch>(stored);
            Assert.Equal("组会", agenda.events[0].title);
            Assert.Equal(3, agenda.events[0].id);
            Assert.Equal(18, agenda.term.weeks);
            Assert.Equal(120, agenda.used);
            Assert.Equal(4096, agenda.quota);
        }
    }
}
