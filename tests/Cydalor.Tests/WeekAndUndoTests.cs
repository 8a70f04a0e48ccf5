/*
 * Exercises the week grid's endpoints against StandInServer: saving into a slot, versioned
 * patches, copy, delay and move shortcuts, undo, and templates. Meeting creates a single
 * 09:00–10:00 entry on 2030-05-06 in a fresh account, and later steps patch, copy or move that
 * entry. Each successful change raises the entry's version, so a second request that reuses the
 * old version gets 412 PreconditionFailed. Undo is read from /api/v1/undo and replayed with the
 * returned id or serial.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>The week grid's saves and patches, the entry shortcuts, undo and templates against the stand-in.</summary>
    [Collection("server")]
    public class WeekAndUndoTests
    {
        readonly StandInServer server;
        public WeekAndUndoTests(StandInServer server) { this.server = server; }

        /// <summary>
        /// Sends the item through SaveRequest.Post with "date" and parses the raw reply as a
        /// CaptureSave, so a refusal is read from conflicts rather than raised.
        /// </summary>
        static CaptureSave SaveOnDate(Client client, Entry item) =>
            Client.Json.Deserialize<CaptureSave>(client.PostAsync("/api/v1/entries/save", SaveRequest.Post("date", client, new { item })).Result.Content.ReadAsStringAsync().Result);
        static Entry[] Entries(Client client) => client.Get<Batch>("GET", "/api/events", null).Result.events.ToArray();
        /// <summary>
        /// Single assumes a fresh account, so the meeting is the only entry.
        /// </summary>
        static Entry Meeting(Client client) { SaveOnDate(client, new Entry { date = "2030-05-06", title = "周会", start = "09:00", end = "10:00" }); return Entries(client).Single(); }

        [Fact]
        public void ABlankSlotIsSavedUnlessItOverlaps()
        {
            var client = server.NewAccount();
            Meeting(client);
            // 09:30–10:30 overlaps the meeting. The conflict reports the meeting's 10:00 end, and
            // the entry count stays at one.
            var clash = SaveOnDate(client, new Entry { date = "2030-05-06", title = "评审", start = "09:30", end = "10:30" });
            Assert.Equal(new System.DateTime(2030, 5, 6, 10, 0, 0), clash.conflicts.Single().conflictEnd);
            Assert.Single(Entries(client));
        }

        [Fact]
        public void PatchesCarryTheVersionAndAStaleOneIsRefused()
        {
            var client = server.NewAccount();
            var item = Meeting(client);
            // The patch carries the current version and succeeds, which raises the stored version.
            // The item still holds the old one, so its own patch is refused until the local
            // version is incremented.
            var done = client.PatchAsync("/api/v1/entries/" + item.id, SmallJson.Stringify(new { values = new { done = true }, expectedVersion = item.version })).Result;
            Assert.True(done.IsSuccessStatusCode);
            item.end = "11:00";
            Assert.Equal(HttpStatusCode.PreconditionFailed, item.PatchAsync(client).Result.StatusCode);
            item.version++;
            Assert.True(item.PatchAsync(client).Result.IsSuccessStatusCode);
            var stored = Entries(client).Single();
            Assert.True(stored.done);
            Assert.Equal("11:00", stored.end);
        }

        [Fact]
        public void ACopyIsMadeOncePerKeyAndUndoRemovesIt()
        {
            var client = server.NewAccount();
            var item = Meeting(client);
            // Both posts reuse the key "copy-1", so only one copy on 2030-05-08 is made. Undo then
            // removes it using the serial from /api/v1/undo.
            var payload = new CopyPayload { target = new System.DateTime(2030, 5, 8), key = "copy-1" }.ToJson();
            client.PostAsync("/api/v1/entries/" + item.id + "/copy", payload).Wait();
            client.PostAsync("/api/v1/entries/" + item.id + "/copy", payload).Wait();
            Assert.Equal(new[] { "2030-05-06", "2030-05-08" }, Entries(client).Select(x => x.date).ToArray());
            var undo = client.Get<UndoAction>("GET", "/api/v1/undo", null).Result;
            Assert.Equal("复制", undo.label);
            client.Call("POST", "/api/v1/undo/" + undo.id, new { undo.serial }).Wait();
            Assert.Equal("2030-05-06", Entries(client).Single().date);
        }

        [Fact]
        public void DelayAndMoveChangeTheEntryAndUndoPutsItBack()
        {
            var client = server.NewAccount();
            var item = Meeting(client);
            // Builds a shortcut body: movedId is the entry only for "move", and the key changes
            // with action and version so each call is distinct.
            string Shortcut(string action, int version) => SmallJson.Stringify(new { action, movedId = action == "move" ? item.id : 0, key = action + version, target = action == "move" ? "2030-05-07" : item.date, moveId = item.id, moveVersion = version, moveFollowing = false });
            Assert.True(client.PatchAsync("/api/v1/entries/calendar/save", Shortcut("delay", 1)).Result.IsSuccessStatusCode);
            // The delay raised the version to 2, so a move sent with version 1 is stale.
            Assert.Equal(HttpStatusCode.PreconditionFailed, client.PatchAsync("/api/v1/entries/calendar/save", Shortcut("move", 1)).Result.StatusCode);
            Assert.True(client.PatchAsync("/api/v1/entries/calendar/save", Shortcut("move", 2)).Result.IsSuccessStatusCode);
            var moved = Entries(client).Single();
            // The delay shifted both times by 15 minutes, and the move carried that shifted slot
            // to 2030-05-07.
            Assert.Equal(new[] { "2030-05-07", "09:15", "10:15" }, new[] { moved.date, moved.start, moved.end });
            client.PatchAsync("/api/v1/entries/" + item.id, SmallJson.Stringify(new { values = new { title = "周会（改）" } })).Wait();
            var undo = client.Get<UndoAction>("GET", "/api/v1/undo", null).Result;
            // Undo reverses only the move: the date returns to 2030-05-06, while the delayed start
            // and the later title patch remain.
            client.Call("POST", "/api/planner/undo", new { requestKey = undo.serial }).Wait();
            Assert.Equal("2030-05-06", Entries(client).Single().date);
            Assert.Equal(new[] { "09:15", "周会（改）" }, new[] { Entries(client).Single().start, Entries(client).Single().title });
        }

        [Fact]
        public void ASavedTemplateIsListedAndImportsAsAnEntry()
        {
            var client = server.NewAccount();
            client.PostAsync("/api/v1/templates/save", SmallJson.Stringify(new { name = "读书", title = "读书一小时", note = "", duration = 45, reminder = 0 })).Wait();
            var template = Client.Json.Deserialize<Template[]>(client.GetAsync("/api/v1/templates").Result.Content.ReadAsStringAsync().Result).Single();
            Assert.Equal("读书一小时", template.title);
            // A 45-minute template started at 23:30 ends at 00:15, so endDate rolls over to
            // 2030-05-07 while date stays on the start day.
            client.PostAsync("/api/v1/templates/" + template.id + "/import", SmallJson.Stringify(new { serial = "s1", start = "2030-05-06T23:30:00" })).Wait();
            var entry = Entries(client).Single();
            Assert.Equal(new[] { "2030-05-06", "23:30", "00:15", "2030-05-07" }, new[] { entry.date, entry.start, entry.end, entry.endDate });
        }
    }
}
