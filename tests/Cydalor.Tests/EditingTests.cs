/*
 * These tests create, edit and delete entries through Client. Body turns an Entry into the
 * dictionary the save endpoints take. CommitSpecificWithResolver stores and returns the batch
 * JSON, SaveEvent edits, and Events reads the current list back. Each change is checked against
 * that list, including conflict retries, resent request keys, weekly series edits, the trash, and
 * stale revisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>New, edit and delete entries against the stand-in server, through Client.</summary>
    [Collection("server")]
    public class EditingTests
    {
        readonly StandInServer server;
        public EditingTests(StandInServer server) { this.server = server; }

        /// <summary>A save body as SavePlanner builds it: every Entry field plus scope, weeks and a request key.</summary>
        static Dictionary<string, object> Body(Entry entry, int weeks = 1, string scope = "one")
        {
            // A serialize-then-deserialize round trip copies every Entry field into a dictionary,
            // so extra save keys can be added beside them.
            var body = Client.Json.Deserialize<Dictionary<string, object>>(Client.Json.Serialize(entry));
            // Each call draws a fresh request key; reusing one body object reuses its key, which
            // the resend test depends on.
            body["scope"] = scope; body["weeks"] = weeks; body["requestKey"] = Guid.NewGuid().ToString("N");
            return body;
        }
        /// <summary>
        /// Reads the full event list and keeps only its entries.
        /// </summary>
        static async Task<List<Entry>> Events(Client client) => Client.Json.Deserialize<Batch>(await client.Events(null)).events;

        [Fact]
        public async Task ASavedEntryIsListedAndItsEditUpdatesIt()
        {
            var client = server.NewAccount();
            // The reply is a batch holding the stored entry with its id and rev, which the edit
            // below needs.
            var reply = client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-01", title = "组会", start = "09:00", end = "10:00" }));
            var saved = Assert.Single(Client.Json.Deserialize<Batch>(reply).events);
            Assert.Equal("组会", Assert.Single(await Events(client)).title);
            saved.title = "组会（改）";
            Assert.Equal(1, (await client.SaveEvent(Body(saved))).modified);
            Assert.Equal(new[] { "组会（改）" }, (await Events(client)).Select(x => x.title));
        }

        [Fact]
        public async Task AnOverlapIsReportedAndSavedOnlyOnTheConfirmedRetry()
        {
            var client = server.NewAccount();
            client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-01", title = "组会", start = "09:00", end = "10:00" }));
            // A 09:30 start with no end falls inside the stored 09:00-10:00 entry.
            var clash = Body(new Entry { date = "2027-03-01", title = "答疑", start = "09:30" });
            // The planner save reports saved false and names the clashing entry's title, without
            // storing anything.
            var refused = await client.Get<PlannerResult>("POST", "/api/planner/save", clash);
            Assert.False(refused.saved);
            Assert.Contains("组会", Assert.Single(refused.conflicts));
            Assert.Single(await Events(client));
            clash["allowConflict"] = true; // SavePlanner's retry: the same body under the same key
            Assert.True((await client.Get<PlannerResult>("POST", "/api/planner/save", clash)).saved);
            Assert.Equal(2, (await Events(client)).Count);
        }

        [Fact]
        public async Task AResentRequestKeyChangesNothing()
        {
            var client = server.NewAccount();
            var body = Body(new Entry { date = "2027-03-01", title = "组会" });
            var first = client.CommitSpecificWithResolver(body);
            // The same body carries the same request key, so the second call returns the identical
            // reply and adds no entry.
            Assert.Equal(first, client.CommitSpecificWithResolver(body));
            Assert.Single(await Events(client));
        }

        [Fact]
        public async Task WeeksMakeOneWeeklySeriesThatFollowingEditsFromAMemberOn()
        {
            var client = server.NewAccount();
            // Three weeks give three dates seven days apart with seriesIndex 0, 1 and 2, all under
            // one series id.
            client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-01", title = "课", start = "08:00", end = "09:00" }, weeks: 3));
            var series = await Events(client);
            Assert.Equal(new[] { "2027-03-01 0", "2027-03-08 1", "2027-03-15 2" }, series.Select(x => x.date + " " + x.seriesIndex));
            Assert.NotNull(series[0].series);
            Assert.Single(series.Select(x => x.series).Distinct());
            var second = series[1]; second.title = "改"; second.date = "2027-03-09";
            // A following-scope edit on the second member changes it and the one after it, so
            // modified is 2. Moving 03-08 to 03-09 shifts 03-15 to 03-16 as well, and the first
            // member is left as it was.
            Assert.Equal(2, (await client.SaveEvent(Body(second, scope: "following"))).modified);
            Assert.Equal(new[] { "课 2027-03-01", "改 2027-03-09", "改 2027-03-16" }, (await Events(client)).Select(x => x.title + " " + x.date));
        }

        [Fact]
        public async Task ADeleteMovesTheEntryToTheTrash()
        {
            var client = server.NewAccount();
            client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-01", title = "a" }));
            client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-02", title = "b" }));
            var list = await Events(client);
            // A delete must send the entry's current rev; the server reports the trash id it moved
            // the entry to.
            var removed = await client.Get<Dictionary<string, long>>("DELETE", "/api/events/" + list[0].id, new { rev = list[0].rev });
            Assert.True(removed["trashId"] > 0);
            var after = await client.DeleteEventWithResolver(list[1].id);
            // The resolver delete returns the remaining batch, which is empty once both entries
            // are gone.
            Assert.Empty(Client.Json.Deserialize<Batch>(after.Content).events);
        }

        [Fact]
        public async Task AStaleRevIsAConflictCarryingTheServersState()
        {
            var client = server.NewAccount();
            // The entry keeps the rev it was given at v1; saving v2 moves the server's rev on
            // without updating this object.
            var entry = Assert.Single(Client.Json.Deserialize<Batch>(client.CommitSpecificWithResolver(Body(new Entry { date = "2027-03-01", title = "v1" }))).events);
            entry.title = "v2"; client.CommitSpecificWithResolver(Body(entry));
            entry.title = "v3"; // still the rev v2 replaced
            // The out-of-date rev makes the save throw RevisionConflictException, which holds the
            // server's current list with v2 in it.
            var conflict = Assert.Throws<RevisionConflictException>(() => client.CommitSpecificWithResolver(Body(entry)));
            Assert.Equal("v2", Assert.Single(conflict.Server.events).title);
            // A delete with the same out-of-date rev is refused as well, and v2 stays stored.
            await Assert.ThrowsAsync<WebException>(() => client.Get<Dictionary<string, long>>("DELETE", "/api/events/" + entry.id, new { rev = entry.rev }));
            Assert.Equal("v2", Assert.Single(await Events(client)).title);
        }
    }
}
