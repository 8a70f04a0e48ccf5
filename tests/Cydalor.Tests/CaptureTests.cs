/*
 * These tests send capture text to the server and check how it is read into entries, then store
 * those entries through a batch save or a confirming capture and read the event list back. Each
 * test signs up a new account on the shared server, so entries from other tests never show up in
 * its lists. The confirmation flow takes two calls in a fixed order. A first capture returns a
 * serial, and the same body sent again with that serial and confirmReview stores the entries. A
 * body whose text no longer gives that serial gets 412. Work-hour settings are posted, read back
 * and checked for refusal.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>Quick capture, its batch save, the today list and work hours against the stand-in server.</summary>
    [Collection("server")]
    public class CaptureTests
    {
        /// <summary>
        /// Every class marked with the "server" collection is given this same instance, so all of
        /// them talk to one running server process.
        /// </summary>
        readonly StandInServer server;
        public CaptureTests(StandInServer server) { this.server = server; }

        /// <summary>The parse body CaptureLine sends (CaptureJson), for text read against day.</summary>
        static string Parse(string text, DateTime day, string extra = "") =>
            SmallJson.Stringify(new { text, key = "k" + text.GetHashCode(), sequence = 1, minutes = 0, extend = false, today = day.ToString("yyyy-MM-dd"), @base = day.ToString("yyyy-MM-dd"), offset = 480 }).TrimEnd('}') + extra + "}";

        /// <summary>The confirming parse of CaptureLine's save: the same body with expectedSerial and confirmReview.</summary>
        static string Confirmed(string text, DateTime day, string serial) => Parse(text, day, ",\"expectedSerial\":" + SmallJson.Escape(serial) + ",\"confirmReview\":true");

        /// <summary>The members of CalendarWindow.CaptureResult read here (types nested in the window do not load under Mono).</summary>
        public class Parsed { public string[] warnings { get; set; } public Entry[] entries { get; set; } public ConflictPair[] conflicts { get; set; } public string serial { get; set; } public string key { get; set; } public string action { get; set; } public Entry[] reviewItems { get; set; } public int expectedCount { get; set; } }

        /// <summary>
        /// Posts the body, fails the test on any non-success status, and reads the reply into
        /// Parsed; blocking on .Result keeps the tests synchronous.
        /// </summary>
        static Parsed Capture(Client client, string json)
        {
            var response = client.PostAsync("/api/v1/capture", json).Result;
            Assert.True(response.IsSuccessStatusCode);
            return Client.Json.Deserialize<Parsed>(response.Content.ReadAsStringAsync().Result);
        }

        static CaptureSave SaveBatch(Client client, Parsed parsed)
        {
            // The parsed entries go out twice, as batch.entries and as items, under the capture's
            // key. ignoreConflicts is true, so overlapping entries are still stored, which the
            // overlap test depends on.
            var request = new SaveRequest { action = parsed.action, mode = "batch", batch = new ForceBatch { ignoreConflicts = true, key = parsed.key, entries = parsed.entries }, key = parsed.key, items = parsed.entries };
            var response = client.PatchAsync("/api/v1/entries/calendar/save", request.ToJson()).Result;
            Assert.True(response.IsSuccessStatusCode);
            return Client.Json.Deserialize<CaptureSave>(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ACaptureParsesATimeRangeAndTitleAgainstTheBaseDateAndPlainTextAsAllDay()
        {
            var client = server.NewAccount();
            var day = new DateTime(2025, 3, 4);
            // A range with no date takes the base date, so 9:30-11:30 lands on 2025-03-04 with
            // zero-padded times.
            var timed = Capture(client, Parse("9:30-11:30 数据结构课", day)).entries.Single();
            Assert.Equal(new[] { "2025-03-04", "09:30", "11:30", "数据结构课" }, new[] { timed.date, timed.start, timed.end, timed.title });
            // A daily form with a count of five has to spread over five distinct dates, not five
            // entries on one day.
            Assert.Equal(5, Capture(client, Parse("每天9点站会，共5次", day)).entries.Select(x => x.date).Distinct().Count());
            var plain = Capture(client, Parse("买菜", day));
            // Text with no time becomes an all-day entry, and the reply carries at least one
            // warning about it.
            Assert.True(plain.entries.Single().IsAllDay);
            Assert.NotEmpty(plain.warnings);
        }

        [Fact]
        public void AMonthlyFormGivesTheDayInSuccessiveMonthsAndAFindFormTheFirstFreeSlot()
        {
            var client = server.NewAccount();
            var day = new DateTime(2025, 3, 20);
            // The base date is 2025-03-20, already past the 15th, so the series starts in April.
            // Concatenating date and start compares to the bare date, so these entries have no
            // start text.
            Assert.Equal(new[] { "2025-04-15", "2025-05-15", "2025-06-15" }, Capture(client, Parse("每月15日对账，共3次", day)).entries.Select(x => x.date + x.start));
            // Stores a 9:00-11:00 block that the free-slot search then has to avoid.
            SaveBatch(client, Capture(client, Parse("9:00-11:00 组会", day)));
            var found = Capture(client, Parse("这周找 90 分钟看论文", day)).entries.Single();
            // The found slot is 90 minutes long, 14:00 to 15:30, on the base date itself.
            Assert.Equal(new[] { "2025-03-20", "14:00", "15:30", "看论文" }, new[] { found.date, found.start, found.end, found.title });
        }

        [Fact]
        public void APastedInviteComesBackForReviewAndTheConfirmedSaveKeepsItsLinkAndNumber()
        {
            var client = server.NewAccount();
            var invite = "会议主题：项目周会\n会议时间：2026/12/20 14:00-15:00 (GMT+08:00) 中国标准时间 - 北京\n\n点击链接入会：\nhttps://meeting.tencent.com/dm/abc123\n\n#腾讯会议：123-456-789";
            var day = new DateTime(2026, 12, 1);
            // The pasted invite is not stored at once. It returns one review item with one valid
            // candidate that keeps the invite's time zone.
            var parsed = Capture(client, Parse(invite, day));
            var review = parsed.reviewItems.Single();
            var candidate = review.candidates.Single();
            Assert.Equal(new object[] { 1, 1, "项目周会", "2026-12-20", "14:00", "15:00", "GMT+08:00", true }, new object[] { parsed.expectedCount, review.index, review.title, candidate.date, candidate.start, candidate.end, candidate.timeZone, candidate.valid });
            // Resends the invite with the preview's serial; only this confirming call stores the
            // event.
            Capture(client, Confirmed(invite, day, parsed.serial));
            var stored = client.Get<Batch>("GET", "/api/events", null).Result.events.Single();
            // The meeting number is stored with its dashes removed, so 123-456-789 becomes
            // 123456789.
            Assert.Equal(new[] { "2026-12-20", "14:00", "https://meeting.tencent.com/dm/abc123", "123456789" }, new[] { stored.date, stored.start, stored.meetingUrl, stored.meetingNumber });
        }

        [Fact]
        public void TheBatchSaveIsListedAndUndoableAndAnOverlapComesBackAsAConflictPair()
        {
            var client = server.NewAccount();
            var day = new DateTime(2025, 3, 4);
            // A first entry on an empty day saves with no conflicts and returns an undo handle.
            var saved = SaveBatch(client, Capture(client, Parse("9:30-11:30 数据结构课", day)));
            Assert.Empty(saved.conflicts);
            Assert.NotNull(saved.undo);
            var stored = client.Get<Batch>("GET", "/api/events", null).Result.events.Single();
            Assert.Equal("数据结构课", stored.title);

            var overlap = Capture(client, Parse("10点-12点 讨论", day));
            // For this input the serial the server returns is the capture text itself.
            Assert.Equal("10点-12点 讨论", overlap.serial);
            var pair = overlap.conflicts.Single();
            Assert.Equal(1, pair.index);
            Assert.Equal(stored.id, pair.entryId);
            // The conflict window is the overlap of 10:00-12:00 with the stored 9:30-11:30, so it
            // runs from 10:00 to 11:30.
            Assert.Equal("10:00", pair.conflictStart.ToString("HH:mm"));
            Assert.Equal("11:30", pair.conflictEnd.ToString("HH:mm"));
            // SaveBatch ignores conflicts, so the overlapping entry is stored as well and the list
            // grows to two.
            Assert.Empty(SaveBatch(client, overlap).conflicts);
            Assert.Equal(2, client.Get<Batch>("GET", "/api/events", null).Result.events.Count);
        }

        [Fact]
        public void TheConfirmingParseSavesOnlyWhileTheTextStillGivesTheExpectedSerial()
        {
            var client = server.NewAccount();
            var day = new DateTime(2025, 3, 4);
            var preview = Capture(client, Parse("9:30 晨读", day));
            // The text changes from 9:30 to 9:45 while the serial stays from the 9:30 preview, so
            // the server answers 412 and stores nothing.
            var changed = client.PostAsync("/api/v1/capture", Confirmed("9:45 晨读", day, preview.serial)).Result;
            Assert.Equal(HttpStatusCode.PreconditionFailed, changed.StatusCode);
            Assert.Empty(client.Get<Batch>("GET", "/api/events", null).Result.events);
            // The same text as the preview still matches its serial, so this confirmation stores
            // the entry.
            Capture(client, Confirmed("9:30 晨读", day, preview.serial));
            Assert.Equal("晨读", client.Get<Batch>("GET", "/api/events", null).Result.events.Single().title);
        }

        [Fact]
        public void TodayListsTodaysEntriesUnderTheirSection()
        {
            var client = server.NewAccount();
            // The inner capture previews and supplies the serial; the outer capture confirms with
            // it and stores the untimed entry for today.
            Capture(client, Confirmed("交作业", DateTime.Today, Capture(client, Parse("交作业", DateTime.Today)).serial));
            // The offset is the local UTC offset in minutes, for example 480 at +08:00, so the
            // server can work out which day counts as today.
            var today = client.Get<Batch>("POST", "/api/planner/today", new { offset = (int)DateTimeOffset.Now.Offset.TotalMinutes }).Result;
            Assert.Equal(new[] { "今天 交作业" }, today.events.Select(x => x.section + " " + x.title).ToArray());
        }

        [Fact]
        public void WorkHoursRoundTripAndMalformedSpansAreRefused()
        {
            var client = server.NewAccount();
            // Days are given as digits, hours as comma-separated HH:mm spans, and the buffer as a
            // number.
            client.Call("POST", "/api/planner/work-hours", new { days = "13", hours = "08:30-11:30,13:30-17:30", buffer = 2 }).Wait();
            var hours = client.Get<System.Collections.Generic.Dictionary<string, object>>("GET", "/api/planner/work-hours", null).Result;
            // The read back repeats the posted values and adds dates, a label derived from the day
            // digits. The buffer compares equal to the int 2, so the dictionary reader gives small
            // numbers back as int.
            Assert.Equal(new object[] { "13", "08:30-11:30,13:30-17:30", 2, "一三" }, new[] { hours["days"], hours["hours"], hours["buffer"], hours["dates"] });
            // A span written as 8:30 without a leading zero is refused. Wait wraps the client's
            // WebException in an AggregateException.
            var refused = Assert.Throws<AggregateException>(() => client.Call("POST", "/api/planner/work-hours", new { days = "1", hours = "8:30-11:30", buffer = 1 }).Wait());
            Assert.IsType<WebException>(refused.InnerException);
        }
    }
}
