/*
 * Tests the almanac's answers in three layers: lunar dates, solar terms and holiday names computed
 * with no tables, tables loaded into Almanac.Festivals or Almanac.Calendars that replace those
 * answers for their year, and the file cache and refresh sharing behind them. Each test that
 * installs a table removes it in a finally block, so later assertions and tests see the computed
 * values again. Table and HolidayJson feed the parse, cache and override tests alike.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Cydalor.Tests
{
    // One class: the tables Almanac reads are shared, so these tests must not run side by side.
    public class AlmanacTests
    {
        /// <summary>
        /// A small feed table with a title naming its year, a heading row, and rows of Gregorian
        /// date, lunar day, weekday and an optional term. Only two rows carry a term, which is why
        /// Terms.Count is 2. Its first row falls in the year before.
        /// </summary>
        const string Table = "2030(庚戌 - 肖狗)年公曆與農曆日期對照表\r\n公曆日期  農曆日期  星期  節氣\r\n" +
            "2029年12月31日  廿八  星期一\r\n2030年3月5日  初二  星期二  驚蟄\r\n2030年4月4日  初二  星期四  清明\r\n2030年4月5日  初三  星期五\r\n";
        /// <summary>
        /// Three days, all named 春节: one with isOffDay false, which is a make-up workday, and two
        /// off days. All three count in Holidays, but only the false one lands in Workdays.
        /// </summary>
        const string HolidayJson = "{\"year\":2030,\"papers\":[\"https://example.test/notice\"],\"days\":[" +
            "{\"name\":\"春节\",\"date\":\"2030-02-02\",\"isOffDay\":false},{\"name\":\"春节\",\"date\":\"2030-02-03\",\"isOffDay\":true}," +
            "{\"name\":\"春节\",\"date\":\"2030-02-04\",\"isOffDay\":true}]}";

        [Fact]
        public void ComputedLunarDatesTermsAndFestivalDaysOfAYearWithoutTables()
        {
            Assert.Equal("正月初一", Almanac.Lunar(new DateTime(2026, 2, 17), true));
            Assert.Equal("正月", Almanac.Lunar(new DateTime(2026, 2, 17), false));
            Assert.Equal("初二", Almanac.Lunar(new DateTime(2026, 2, 18), false));
            Assert.Equal("廿一", Almanac.Lunar(new DateTime(2026, 3, 9), false));
            // A leap month is named with 闰 before the month, and the first day of a month prints
            // its month even in the short form.
            Assert.Equal("闰六月初一", Almanac.Lunar(new DateTime(2025, 7, 25), true));
            Assert.Equal("腊月廿九", Almanac.Lunar(new DateTime(2026, 2, 16), true));
            Assert.Equal("清明", Almanac.Term(new DateTime(2026, 4, 5)));
            Assert.Equal("冬至", Almanac.Term(new DateTime(2026, 12, 22)));
            // The day before the solstice has no term, so a term belongs only to its own date.
            Assert.Equal("", Almanac.Term(new DateTime(2026, 12, 21)));
            // Terms within minutes of midnight (2021 冬至 23:59, 2014 惊蛰 00:02 Beijing time).
            Assert.Equal("冬至", Almanac.Term(new DateTime(2021, 12, 21)));
            Assert.Equal("惊蛰", Almanac.Term(new DateTime(2014, 3, 6)));
            Assert.Equal("春节", Almanac.Holiday(new DateTime(2026, 2, 17)));
            Assert.Equal("中秋节", Almanac.Holiday(new DateTime(2026, 9, 25)));
            Assert.Equal("国庆节", Almanac.Holiday(new DateTime(2026, 10, 1)));
            // Only the festival day itself is named by the computed rules, not the days after it.
            Assert.Equal("", Almanac.Holiday(new DateTime(2026, 10, 2)));
        }

        [Fact]
        public void ALoadedHolidayTableNamesOffDaysAndMakeUpDaysAndReplacesTheFixedDaysOfItsYear()
        {
            Holidays.Parsed table = Holidays.Build(2030, HolidayJson);
            Assert.Equal(new[] { new DateTime(2030, 2, 2) }, table.Workdays.ToArray());
            Assert.Equal(3, table.Holidays.Count);
            Assert.Equal(HolidayJson, table.Source.RawData);
            Assert.Equal("国庆节", Almanac.Holiday(new DateTime(2030, 10, 1)));
            Almanac.Festivals[2030] = table;
            try
            {
                // A make-up workday takes the holiday name with 补班 appended.
                Assert.Equal("春节补班", Almanac.Holiday(new DateTime(2030, 2, 2)));
                Assert.Equal("春节", Almanac.Holiday(new DateTime(2030, 2, 3)));
                Assert.Equal("", Almanac.Holiday(new DateTime(2030, 10, 1)));
            }
            finally { Almanac.Festivals.Remove(2030); }
        }

        [Fact]
        public void AFeedTableGivesTheTermsOfItsYearAndTextWithoutTermsIsRefused()
        {
            var source = System.Linq.Enumerable.First(CalendarFeeds.Sources);
            // Candidates may give several addresses; the test needs only this one among them.
            Assert.Contains("https://www.hko.gov.hk/tc/gts/time/calendar/text/files/T2030c.txt", CalendarFeeds.Candidates(2030, source));
            Cache.CalendarYear calendar = CalendarFeeds.Build(Table, 2030, source).Calendar;
            Assert.Equal(2, calendar.Terms.Count);
            // The table writes the term as 驚蟄, but the lookup gives 惊蛰, so Build stores terms in
            // simplified form.
            Assert.Equal("惊蛰", calendar.Terms[new DateTime(2030, 3, 5)]);
            Almanac.Calendars[2030] = calendar;
            try
            {
                Assert.Equal("清明", Almanac.Term(new DateTime(2030, 4, 4)));
                Assert.Equal("", Almanac.Term(new DateTime(2030, 4, 5)));
            }
            finally { Almanac.Calendars.Remove(2030); }
            Assert.Equal("清明", Almanac.Term(new DateTime(2030, 4, 5)));
            // Text with no term rows, and a table whose title names another year, both make Build
            // throw FormatException.
            Assert.Throws<FormatException>(() => CalendarFeeds.Build("<html>404 Not Found</html>", 2030, source));
            Assert.Throws<FormatException>(() => CalendarFeeds.Build(Table, 2031, source));
        }

        [Fact]
        public async Task ATableServedInBig5WithoutACharsetIsReadThroughAppHttp()
        {
            // Binds port 0 so the system picks a free port, reads it, then frees it for the
            // HttpListener.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); free.Start();
            string address = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
            using (var listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add(address); listener.Start();
                // Answers the one expected request with code page 950 bytes and a Content-Type
                // that names no charset. App.Http must still decode it well enough for Build to
                // find the term.
                var served = listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] big5 = System.Text.Encoding.GetEncoding(950).GetBytes(Table);
                    t.Result.Response.ContentType = "text/plain"; t.Result.Response.OutputStream.Write(big5, 0, big5.Length); t.Result.Response.Close();
                });
                string text = await App.Http.GetStringAsync(address + "T2030c.txt");
                Assert.Equal("惊蛰", CalendarFeeds.Build(text, 2030, System.Linq.Enumerable.First(CalendarFeeds.Sources)).Calendar.Terms[new DateTime(2030, 3, 5)]);
                // Awaiting the server task makes an error in it fail the test.
                await served;
            }
        }

        [Fact]
        public void CachedTablesReadBackAndGrowStale()
        {
            string before = Cache.Folder;
            // Cache.Folder is swapped for a fresh temp folder, then deleted and restored in
            // finally, so the test neither reads nor leaves real cache files.
            Cache.Folder = Path.Combine(Path.GetTempPath(), "cydalor-almanac-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Null(Cache.ReadCalendar(2030));
                Assert.Null(Cache.ReadFestival(2030));
                Cache.WriteCalendar(2030, Table);
                Cache.CalendarYear calendar = Cache.ReadCalendar(2030);
                Assert.Equal("清明", calendar.Terms[new DateTime(2030, 4, 4)]);
                Assert.True(Cache.Fresh(calendar));
                // Backdating the file by 40 days makes Fresh false, so freshness is judged from
                // the file's last write time.
                File.SetLastWriteTimeUtc(Path.Combine(Cache.Folder, "calendar-2030.txt"), DateTime.UtcNow.AddDays(-40));
                Assert.False(Cache.Fresh(Cache.ReadCalendar(2030)));

                Holidays.Parsed table = Holidays.Build(2030, HolidayJson);
                // The arguments are the raw text, the fetched and updated ticks, the workdays, and
                // then holiday dates with names matched by position.
                Cache.WriteFestival(2030, table.Source.RawData, table.FetchedOnUtc.Ticks, table.UpdatedOnUtc.Ticks,
                    table.Workdays.ToArray(), new[] { new DateTime(2030, 2, 2), new DateTime(2030, 2, 3) }, new[] { "春节", "春节" });
                Cache.FestivalYear festival = Cache.ReadFestival(2030);
                Assert.Equal(new[] { new DateTime(2030, 2, 2) }, festival.Workdays.ToArray());
                Assert.Equal("春节", festival.Holidays[new DateTime(2030, 2, 3)]);
                Assert.True(Cache.FestivalFresh(festival));
                // Fetched ticks 8 days old make FestivalFresh false.
                Cache.WriteFestival(2030, "", DateTime.UtcNow.AddDays(-8).Ticks, 0, new DateTime[0], new DateTime[0], new string[0]);
                Assert.False(Cache.FestivalFresh(Cache.ReadFestival(2030)));
            }
            finally { Directory.Delete(Cache.Folder, true); Cache.Folder = before; }
        }

        [Fact]
        public async Task ASecondRefreshOfAKeySharesTheRunningFetch()
        {
            var pending = new TaskCompletionSource<string>();
            int fetches = 0;
            Func<Task<string>> fetch = () => { fetches++; return pending.Task; };
            // Both calls run while the fetch is still pending, so the second gets the same task
            // and fetch runs once.
            Task<string> first = Refreshes.Run("festival:2030", fetch), second = Refreshes.Run("festival:2030", fetch);
            Assert.Same(first, second);
            pending.SetResult("{}");
            Assert.Equal("{}", await second);
            // The pause leaves time for the finished run to be released, so the next Run with this
            // key calls its fetch again, bringing the count to 2.
            await Task.Delay(100);
            await Refreshes.Run("festival:2030", () => { fetches++; return Task.FromResult("again"); });
            Assert.Equal(2, fetches);
        }
    }
}
