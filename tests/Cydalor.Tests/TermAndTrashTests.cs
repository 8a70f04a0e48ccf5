/*
 * Exercises the term timetable, batch saving, the trash, and import and export through Client
 * against StandInServer, with a fresh account per test. Term text is sent to /api/planner/term and
 * comes back as a Batch, which a later test posts to /api/planner/batch. Failed calls are read
 * through the InnerException of the AggregateException raised by blocking on .Result, whose
 * message is the server's wording. Import is checked in two steps: preview parses a file into
 * events and issues, and /api/import then stores the events.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>Term timetable, batch save, trash, import and export through Client against the stand-in.</summary>
    [Collection("server")]
    public class TermAndTrashTests
    {
        readonly StandInServer server;
        public TermAndTrashTests(StandInServer server) { this.server = server; }

        /// <summary>
        /// Blocks on .Result, so a refused timetable surfaces as an AggregateException. The fixed
        /// start of 2025-02-19 is a Wednesday with a 16-week term, and the reminder of 15 is copied
        /// onto every generated class.
        /// </summary>
        static Batch Term(Client client, string text) =>
            client.Get<Batch>("POST", "/api/planner/term", new { start = "2025-02-19", weeks = 16, text, reminder = 15 }).Result;

        [Fact]
        public void TermTextGivesClassesOnTheirWeekdaysInTheListedWeeks()
        {
            // The second line is tab-separated and uses an unpadded hour, so both separators and
            // both time forms are covered.
            var plan = Term(server.NewAccount(), "数据结构 周二 10:15-11:40 2-16双 天璇楼201\n体育\t星期五\t8:00-9:35\t1-5单,9");
            // The term start is moved back to the Monday of its week, 2025-02-17. Week n then
            // begins 7·(n−1) days later: week 2's Tuesday is 2025-02-25.
            Assert.Equal("2025-02-17", plan.term.start);
            var course = plan.events.Where(e => e.title == "数据结构").ToList();
            Assert.Equal(new[] { 2, 4, 6, 8, 10, 12, 14, 16 }, course.Select(e => e.weekNo));
            Assert.Equal("2025-02-25", course[0].date);
            // TimeLabel joins start and end with an en dash, not the hyphen used in the input.
            Assert.Equal("10:15–11:40", course[0].TimeLabel);
            Assert.Equal("天璇楼201", course[0].notes);
            Assert.True(course[0].isCourse);
            Assert.Equal(15, course[0].reminder);
            var sport = plan.events.Where(e => e.title == "体育").ToList();
            // The list "1-5单,9" yields weeks 1, 3, 5 and 9. Their Fridays are Feb 21, Mar 7, Mar
            // 21 and, for week 9 (Monday Apr 14), Apr 18.
            Assert.Equal(new[] { "2025-02-21", "2025-03-07", "2025-03-21", "2025-04-18" }, sport.Select(e => e.date));
            Assert.Equal("08:00", sport[0].start);
        }

        [Fact]
        public void ALineThatDoesNotReadOrPassesTheLastWeekIsRefusedWithItsLineNumber()
        {
            var client = server.NewAccount();
            var bad = Assert.Throws<AggregateException>(() => Term(client, "数据结构 周二 10:15-11:40 2-16双\n高数 周八 08:00-09:35 1-16"));
            Assert.StartsWith("第 2 行", bad.InnerException.Message);
            // Week 18 is beyond the 16-week term set in Term.
            Assert.Throws<AggregateException>(() => Term(client, "高数 周一 08:00-09:35 1-18"));
        }

        [Fact]
        public void BatchSaveStoresTheClassesAndTheTermAndReportsConflictsUntilAllowed()
        {
            var client = server.NewAccount();
            var plan = Term(client, "数据结构 周二 10:15-11:40 2-4双");
            var first = client.Get<PlannerResult>("POST", "/api/planner/batch", new { plan.term, plan.events, requestKey = "k1" }).Result;
            Assert.True(first.saved);
            Assert.Empty(first.conflicts);
            // The same requestKey is sent again, and the following check proves it adds nothing.
            // Weeks 2 and 4 give only 2025-02-25 and 2025-03-11.
            var again = client.Get<PlannerResult>("POST", "/api/planner/batch", new { plan.term, plan.events, requestKey = "k1" }).Result;
            Assert.True(again.saved);
            var state = client.Get<Batch>("GET", "/api/events", null).Result;
            Assert.Equal(new[] { "2025-02-25", "2025-03-11" }, state.events.Select(e => e.date));
            Assert.Equal(16, state.term.weeks);

            // 11:00–12:00 overlaps the 10:15–11:40 class on that Tuesday.
            var clash = new[] { new Entry { date = "2025-02-25", start = "11:00", end = "12:00", title = "组会" } };
            var refused = client.Get<PlannerResult>("POST", "/api/planner/batch", new { plan.term, events = clash, requestKey = "k2" }).Result;
            Assert.False(refused.saved);
            Assert.Contains("数据结构", Assert.Single(refused.conflicts));
            // The same conflicting entry is accepted once allowConflict is set, so the count grows
            // from 2 to 3.
            Assert.True(client.Get<PlannerResult>("POST", "/api/planner/batch", new { plan.term, events = clash, requestKey = "k2", allowConflict = true }).Result.saved);
            Assert.Equal(3, client.Get<Batch>("GET", "/api/events", null).Result.events.Count);
        }

        [Fact]
        public void ADeletedEntryIsListedInTheTrashAndRestoresUnderItsIdButAnUnknownIdIsRefused()
        {
            var client = server.NewAccount();
            client.CommitSpecificWithResolver(new System.Collections.Generic.Dictionary<string, object> { { "date", "2027-03-01" }, { "title", "组会" }, { "start", "" }, { "end", "" }, { "requestKey", "r" } });
            var entry = Assert.Single(client.Get<Batch>("GET", "/api/events", null).Result.events);
            // The delete carries the entry's rev, and the reply's trashId is the id the trash
            // listing uses. Restoring by that id brings the entry back under its original id.
            var trashId = client.Get<System.Collections.Generic.Dictionary<string, long>>("DELETE", "/api/events/" + entry.id, new { rev = entry.rev }).Result["trashId"];
            var listed = Assert.Single(client.Get<Batch>("GET", "/api/trash", null).Result.events);
            Assert.Equal(trashId, listed.id);
            Assert.Equal("组会", listed.title);
            client.Call("POST", "/api/trash/restore", new { id = listed.id }).Wait();
            Assert.Equal(entry.id, Assert.Single(client.Get<Batch>("GET", "/api/events", null).Result.events).id);
            Assert.Empty(client.Get<Batch>("GET", "/api/trash", null).Result.events);
            // Restoring 99 fails because no trash item has that id on a fresh account.
            var refused = Assert.Throws<AggregateException>(() => client.Call("POST", "/api/trash/restore", new { id = 99 }).Result);
            Assert.Equal("这条日程已不在最近删除中。", refused.InnerException.Message);
        }

        [Fact]
        public void ImportPreviewsAFileThenAddsItsEventsOnceAndExportListsThem()
        {
            var client = server.NewAccount();
            // The header row is reported as an issue rather than taken as an event. The second row
            // has an empty start and end plus a fifth field that becomes notes.
            var csv = Encoding.UTF8.GetBytes("日期,开始,结束,标题\n2025-03-01,09:00,10:00,组会\n2025-03-02,,,交报告,带打印稿\n");
            var preview = Client.Json.Deserialize<Batch>(client.Call("POST", "/api/import/preview", null, csv, "list.csv").Result);
            Assert.Equal(new[] { "组会", "交报告" }, preview.events.Select(e => e.title));
            Assert.Equal("第 1 行：日期,开始,结束,标题", Assert.Single(preview.issues));
            var added = client.Get<Counts>("POST", "/api/import", new { preview.events }).Result;
            Assert.Equal(2, added.added);
            // Importing the same events a second time skips both instead of duplicating them.
            Assert.Equal(2, client.Get<Counts>("POST", "/api/import", new { preview.events }).Result.skipped);

            // In the text format, a bracketed date heads a section, a dash rule is skipped and
            // "[x]" marks the entry done. It is only previewed, so it is absent from the export
            // below.
            var text = Encoding.UTF8.GetBytes("[2025-03-04]\n" + new string('-', 80) + "\n[x] 14:00-15:00 答辩\n");
            var fromText = Client.Json.Deserialize<Batch>(client.Call("POST", "/api/import/preview", null, text, "list.txt").Result).events.Single();
            Assert.True(fromText.done && fromText.date == "2025-03-04" && fromText.end == "15:00");

            var exported = Client.Json.Deserialize<Batch>(client.Call("GET", "/api/export", null).Result);
            Assert.Equal(new[] { "2025-03-01", "2025-03-02" }, exported.events.Select(e => e.date));
            Assert.Equal("带打印稿", exported.events[1].notes);
            // The workbook arrives base64-encoded in the "file" field, and previewing it yields
            // the same two events with no issues. The empty start of the second event leaves a
            // double space in the joined label.
            var workbook = Convert.FromBase64String(client.Get<System.Collections.Generic.Dictionary<string, string>>("GET", "/api/export.xlsx", null).Result["file"]);
            var back = Client.Json.Deserialize<Batch>(client.Call("POST", "/api/import/preview", null, workbook, "日程.xlsx").Result);
            Assert.Equal(new[] { "2025-03-01 09:00 组会", "2025-03-02  交报告 带打印稿" }, back.events.Select(e => e.date + " " + e.start + " " + e.title + (e.notes == "" ? "" : " " + e.notes)));
            Assert.Empty(back.issues);
            // Files are accepted by their extension, so the .db name is refused even though the
            // bytes are the same workbook.
            Assert.Equal("暂不支持导入这种文件，请使用 json、csv、tsv 或 txt。", Assert.Throws<AggregateException>(() => client.Call("POST", "/api/import/preview", null, workbook, "备份.db").Result).InnerException.Message);
        }
    }
}
