/*
 * STAND-IN quick capture and today board of the calendar account server: a plain parser for the
 * forms the program's hints show (a leading time or range and a title, "每天9点站会，共5次",
 * "每月15日对账，共6次", "这周找 90 分钟看论文", a pasted Tencent Meeting invite), conflicts from
 * the stored entries, the capture saves with their undo record, the today list, free slots within
 * the account's work hours, and the rollback import of the capture's extend path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapCapture(WebApplication app)
        {
            // CaptureLine's parse. Its serial is the text itself when the text overlaps stored
            // entries (the save-anyway goes on only while the input is that text), else a code naming
            // the parse. With confirmReview it saves what the text gives, unless the text no longer
            // gives the serial the user confirmed (412). A pasted invite comes back as one review item.
            app.MapPost("/api/v1/capture", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var text = ((string)body["text"] ?? "").Trim();
                var day = DateTime.Parse((string)body["base"] ?? (string)body["today"]);
                var offset = (int?)body["offset"] ?? 0;
                lock (Store)
                {
                    var warnings = new List<string>();
                    var (invite, review) = Capture.Invite(text, offset);
                    var entries = invite != null ? new List<Item> { invite } : Capture.Book(me, text, day, DateTime.UtcNow.AddMinutes(offset), warnings) ?? Capture.Parse(text, day, warnings);
                    var conflicts = Capture.Conflicts(me, entries);
                    var serial = conflicts.Count > 0 ? text : Capture.Serial(text + "|" + Capture.Key(day) + "|" + body["minutes"] + "|" + body["extend"]);
                    if ((bool?)body["confirmReview"] == true)
                    {
                        if ((string)body["expectedSerial"] != serial) return Error("内容已变化，请重新确认。", 412);
                        entries = Capture.Save(me, (string)body["key"], entries).saved;
                    }
                    return Results.Json(new { warnings, entries, conflicts, serial, key = (string)body["key"], action = "capture", reviewItems = review == null ? null : new[] { review }, expectedCount = review == null ? 0 : 1 }, Json);
                }
            });
            // CaptureDialog's parse: "slots" for a search for free time, "batch" for several entries,
            // otherwise the single entry the text gives.
            app.MapPost("/api/planner/capture", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var text = ((string)body["text"] ?? "").Trim();
                var today = DateTime.Parse((string)body["today"]);
                var now = DateTime.UtcNow.AddMinutes((int?)body["offset"] ?? 0);
                lock (Store)
                {
                    var find = Capture.Find.Match(text);
                    if (!find.Success)
                    {
                        var warnings = new List<string>();
                        var items = Capture.Parse(text, DateTime.Parse((string)body["base"] ?? (string)body["today"]), warnings);
                        return Results.Json(new { mode = items.Count > 1 ? "batch" : "single", events = items, @event = items.FirstOrDefault(), message = string.Join("\n", warnings) }, Json);
                    }
                    var minutes = (int?)body["minutes"] > 0 ? (int)body["minutes"] : find.Groups["min"].Success ? int.Parse(find.Groups["min"].Value) : 0;
                    var title = Capture.Title(find);
                    var slots = minutes == 0 ? new List<object>() : Capture.Free(me, find, today, now, minutes, (bool?)body["extend"] == true)
                        .Select(g => (object)new { date = Capture.Key(g.day), start = Capture.Clock(g.from), end = Capture.Clock(g.from + minutes), reason = "作息内空档 " + Capture.Clock(g.from) + "–" + Capture.Clock(g.to) })
                        .Take(3).ToList();
                    var summary = minutes == 0 ? "「" + title + "」需要多长时间？" : slots.Count == 0 ? "没有找到 " + minutes + " 分钟的空档。" : "为「" + title + "」找到 " + slots.Count + " 个空档。";
                    return Results.Json(new { mode = "slots", title, minutes, summary, message = slots.Count == 0 && minutes > 0 ? "可以延到下周，或调整作息。" : "", slots, prefs = Capture.Hours(me) }, Json);
                }
            });
            // Books a slot CaptureDialog offered, unless an entry now overlaps it; a request key
            // already booked answers saved again.
            app.MapPost("/api/planner/book-slot", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var item = new Item { date = (string)body["date"], start = (string)body["start"], end = (string)body["end"], title = (string)body["title"] ?? "" };
                var key = "book-slot:" + (string)body["requestKey"];
                lock (Store)
                {
                    if (me.requestKeys.ContainsKey(key)) return Results.Json(new { saved = true, conflicts = new string[0] }, Json);
                    var clash = me.Overlaps(item).Select(x => x.start + "–" + Item.EndOf(x) + " " + x.title).ToArray();
                    if (clash.Length > 0) return Results.Json(new { saved = false, conflicts = clash }, Json);
                    me.requestKeys[key] = me.Add(item);
                    return Results.Json(new { saved = true, conflicts = new string[0] }, Json);
                }
            });
            // The rest of today (from the client's clock) and tomorrow, with today's free time in
            // the work hours.
            app.MapPost("/api/planner/today", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var now = DateTime.UtcNow.AddMinutes((int?)body["offset"] ?? 0);
                string today = Capture.Key(now.Date), tomorrow = Capture.Key(now.Date.AddDays(1)), clock = now.ToString("HH:mm");
                lock (Store)
                {
                    var events = me.entries.Where(x => x.date == today && (string.IsNullOrEmpty(x.start) || string.CompareOrdinal(Item.EndOf(x), clock) > 0) || x.date == tomorrow)
                        .OrderBy(x => x.date).ThenBy(x => x.start).Select(x => { var c = x.Copy(); c.section = x.date == today ? "今天" : "明天"; return c; }).ToList();
                    var free = string.Join("、", Capture.Gaps(me, now.Date, now.Hour * 60 + now.Minute).Select(g => Capture.Clock(g.from) + "–" + Capture.Clock(g.to)));
                    return Results.Json(new { clock = now.ToString("M月d日 HH:mm"), free = free.Length == 0 ? "无" : free, events }, Json);
                }
            });
            app.MapGet("/api/planner/work-hours", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) return Results.Json(Capture.Hours(me), Json);
            });
            // Days are digits 1 (Monday) to 7; hours are "HH:mm-HH:mm" spans joined by commas.
            app.MapPost("/api/planner/work-hours", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var hours = (string)body["hours"];
                if (hours != null && hours.Split(',').Any(span => !Regex.IsMatch(span.Trim(), @"^\d{2}:\d{2}-\d{2}:\d{2}$"))) return Error("时段格式应为 08:30-11:30，多个时段用逗号分隔");
                lock (Store)
                {
                    var h = me.workHours;
                    h.days = (string)body["days"] ?? h.days; h.hours = hours?.Replace(" ", "") ?? h.hours; h.buffer = (int?)body["buffer"] ?? h.buffer;
                    return Results.Json(Capture.Hours(me), Json);
                }
            });
            // The rollback of CaptureLine's extend path: each listed entry gets back the first start
            // and end listed for it (its state before the change); a serial already imported
            // changes nothing.
            app.MapPost("/api/v1/entries/import", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var key = "import:" + (string)body["serial"];
                lock (Store)
                {
                    if (me.requestKeys.ContainsKey(key)) return Results.Json(new { ok = true }, Json);
                    foreach (var change in (body["changes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().GroupBy(x => (long)x["id"]).Select(g => g.First()))
                    {
                        var item = me.Find((long)change["id"]);
                        if (item == null) continue;
                        item.start = (string)change["start"]; item.end = (string)change["end"]; me.Touch(item);
                    }
                    me.requestKeys[key] = true;
                    return Results.Json(new { ok = true }, Json);
                }
            });
        }

        /// <summary>
        /// Quick capture's forced save: the request's items are saved even where they overlap stored
        /// entries (the program always sets batch.ignoreConflicts); the reply carries the undo
        /// record of the save.
        /// </summary>
        static partial void SaveCaptureBatch(Account me, JsonObject body, ref IResult result)
        {
            var batch = body["batch"] as JsonObject;
            var items = As<List<Item>>(body["items"]) ?? new List<Item>();
            lock (Store)
            {
                var (saved, undo) = Capture.Save(me, (string)body["key"] ?? (string)batch?["key"], items);
                result = Results.Json(new { conflicts = new List<CaptureConflict>(), undo, entries = saved }, Json);
            }
        }
    }

    /// <summary>The stand-in's capture parser and its free-time and conflict helpers (call inside lock(Store)).</summary>
    public static class Capture
    {
        static readonly Regex Timed = new Regex(@"^(?:(?<every>每天)|每月(?<mday>[1-9]|[12]\d|3[01])日)?(?<day>今天|明天|后天)?\s*(?:(?<half>上午|下午|晚上)?\s*(?<h1>\d{1,2})(?::(?<m1>\d{2})|点(?<p1>半)?)(?:\s*[-–~到]\s*(?<h2>\d{1,2})(?::(?<m2>\d{2})|点(?<p2>半)?)?)?)?\s*(?<title>.+?)(?:\s*[，,]\s*共(?<n>\d+)次)?$");
        /// <summary>"[今天|明天|这周|本周|下周]找[ N 分钟]标题": a search for free time.</summary>
        public static readonly Regex Find = new Regex(@"^(?<when>今天|明天|这周|本周|下周)?找\s*(?:(?<min>\d+)\s*分钟)?(?<title>.*)$");
        static readonly Regex Invitation = new Regex(@"会议主题：(?<title>[^\r\n]+)[\s\S]*?会议时间：(?<date>\d{4}/\d{1,2}/\d{1,2})\s+(?<start>\d{1,2}:\d{2})\s*-\s*(?<end>\d{1,2}:\d{2})\s*\((?<zone>GMT(?<sign>[+-])(?<zh>\d{2}):(?<zm>\d{2}))\)[\s\S]*?(?<url>https://\S+)[\s\S]*?#腾讯会议：(?<number>[\d-]+)");

        /// <summary>
        /// "[每天|每月D日][今天|明天|后天][上午|下午|晚上]9:30[-11:30] 标题[，共N次]" gives one timed entry
        /// per day from the base date (每月D日: one on day D of each month from the base date, the
        /// month's last day where it is shorter; all-day when no time is given); any other text
        /// gives one all-day entry titled with it and a warning.
        /// </summary>
        public static List<Item> Parse(string text, DateTime day, List<string> warnings)
        {
            if (text.Length == 0) return new List<Item>();
            var m = Timed.Match(text);
            var monthly = m.Groups["mday"].Success;
            string start = !m.Success ? null : m.Groups["h1"].Success ? Time(m, "1") : monthly ? "" : null, end = m.Success && m.Groups["h2"].Success ? Time(m, "2") : "";
            if (start == null || end == null)
            {
                warnings.Add("没有识别到时间，已记为全天日程。");
                return new List<Item> { new Item { date = Key(day), title = text } };
            }
            var first = day.AddDays(m.Groups["day"].Value == "明天" ? 1 : m.Groups["day"].Value == "后天" ? 2 : 0);
            var count = (m.Groups["every"].Success || monthly) && m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value) : 1;
            var series = count > 1 ? Guid.NewGuid().ToString("N") : null;
            return Enumerable.Range(0, count).Select(i => new Item { date = Key(monthly ? Monthly(first, int.Parse(m.Groups["mday"].Value), i) : first.AddDays(i)), start = start, end = end, title = m.Groups["title"].Value, series = series, seriesIndex = i }).ToList();
        }

        /// <summary>The i-th day numbered mday (a shorter month's last day) on or after day.</summary>
        static DateTime Monthly(DateTime day, int mday, int i)
        {
            var month = new DateTime(day.Year, day.Month, 1).AddMonths(day.Day > mday ? i + 1 : i);
            return month.AddDays(Math.Min(mday, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
        }

        /// <summary>
        /// "这周找 90 分钟看论文" (any Find form naming its minutes) gives one entry of that length in
        /// the first free slot, or none and a warning; null for any other text.
        /// </summary>
        public static List<Item> Book(Account me, string text, DateTime day, DateTime now, List<string> warnings)
        {
            var find = Find.Match(text);
            if (!find.Success || !find.Groups["min"].Success) return null;
            var minutes = int.Parse(find.Groups["min"].Value);
            var booked = Free(me, find, day, now, minutes, false).Take(1).Select(g => new Item { date = Key(g.day), start = Clock(g.from), end = Clock(g.from + minutes), title = Title(find) }).ToList();
            if (booked.Count == 0) warnings.Add("没有找到 " + minutes + " 分钟的空档。");
            return booked;
        }

        /// <summary>
        /// The free spans of at least minutes for a Find match from today: 今天 and 明天 search one
        /// day; 下周 next Monday to Sunday; otherwise the rest of this week. extend ("延到下周") moves
        /// the search to the following week. Nothing before now counts.
        /// </summary>
        public static IEnumerable<(DateTime day, int from, int to)> Free(Account me, Match find, DateTime today, DateTime now, int minutes, bool extend)
        {
            var when = find.Groups["when"].Value;
            var from = when == "明天" ? today.AddDays(1) : when == "下周" ? today.AddDays(8 - Weekday(today)) : today;
            var days = when == "今天" || when == "明天" ? 1 : 8 - Weekday(from);
            if (extend) { from = from.AddDays(8 - Weekday(from)); days = 7; }
            return Enumerable.Range(0, days).Select(i => from.AddDays(i))
                .SelectMany(d => Gaps(me, d, d == now.Date ? now.Hour * 60 + now.Minute : 0).Where(g => g.to - g.from >= minutes).Select(g => (d, g.from, g.to)));
        }

        /// <summary>The title a Find match names, or 专注时间.</summary>
        public static string Title(Match find) { var title = find.Groups["title"].Value.Trim(); return title.Length == 0 ? "专注时间" : title; }

        /// <summary>
        /// A pasted Tencent Meeting invite (会议主题：…, 会议时间：yyyy/M/d HH:mm-HH:mm (GMT±hh:mm), its
        /// https link, #腾讯会议：123-456-789) as the entry it gives, in the client's offset (minutes
        /// east of UTC), with the link and number, and as the review item CaptureLine shows; (null,
        /// null) for any other text.
        /// </summary>
        public static (Item entry, object review) Invite(string text, int offset)
        {
            var m = Invitation.Match(text);
            if (!m.Success) return (null, null);
            var shift = offset - (m.Groups["sign"].Value == "-" ? -1 : 1) * (int.Parse(m.Groups["zh"].Value) * 60 + int.Parse(m.Groups["zm"].Value));
            DateTime start = At(m.Groups["date"].Value, m.Groups["start"].Value).AddMinutes(shift), end = At(m.Groups["date"].Value, m.Groups["end"].Value).AddMinutes(shift);
            var entry = new Item { date = Key(start), start = start.ToString("HH:mm"), end = end.ToString("HH:mm"), endDate = end.Date > start.Date ? Key(end) : null, title = m.Groups["title"].Value.Trim(), meetingUrl = m.Groups["url"].Value, meetingNumber = m.Groups["number"].Value.Replace("-", "") };
            var candidate = new { entry.date, entry.start, entry.end, timeZone = m.Groups["zone"].Value, valid = end > start };
            return (entry, new { index = 1, entry.title, entry.date, entry.start, entry.end, entry.endDate, entry.meetingUrl, entry.meetingNumber, candidates = new[] { candidate } });
        }

        /// <summary>"HH:mm" of the start (n "1") or end (n "2") in the match; 下午 and 晚上 move hours before 12 to the afternoon; null when out of range.</summary>
        static string Time(Match m, string n)
        {
            int hour = int.Parse(m.Groups["h" + n].Value), minute = m.Groups["m" + n].Success ? int.Parse(m.Groups["m" + n].Value) : m.Groups["p" + n].Success ? 30 : 0;
            if ((m.Groups["half"].Value == "下午" || m.Groups["half"].Value == "晚上") && hour < 12) hour += 12;
            return hour > 23 || minute > 59 ? null : Clock(hour * 60 + minute);
        }

        /// <summary>One pair per new item (numbered from 1) and stored entry it overlaps, spanning the overlap.</summary>
        public static List<CaptureConflict> Conflicts(Account me, List<Item> items) =>
            items.SelectMany((x, i) => me.Overlaps(x).Select(o => new CaptureConflict
            {
                index = i + 1, action = string.CompareOrdinal(o.start, x.start) < 0 ? "save-start" : "save-end", entryId = o.id,
                conflictStart = At(x.date, string.CompareOrdinal(o.start, x.start) < 0 ? x.start : o.start),
                conflictEnd = At(x.date, string.CompareOrdinal(Item.EndOf(o), Item.EndOf(x)) < 0 ? Item.EndOf(o) : Item.EndOf(x)),
            })).ToList();

        /// <summary>Adds items as new entries in one undoable step; a request key already used gives back what it saved.</summary>
        public static (List<Item> saved, UndoRecord undo) Save(Account me, string key, List<Item> items)
        {
            if (key != null && me.requestKeys.TryGetValue("capture:" + key, out var done)) return ((List<Item>, UndoRecord))done;
            var saved = items.Select(x => me.Add(x)).ToList();
            var undo = Endpoints.RecordUndo(me, "速记", null, new Item[0], saved.Select(x => x.id));
            if (key != null) me.requestKeys["capture:" + key] = (saved, undo);
            return (saved, undo);
        }

        /// <summary>The free spans (minutes of the day) of the work hours on day, after minute `after`, with the buffer kept around timed entries; none on a day outside the work days.</summary>
        public static List<(int from, int to)> Gaps(Account me, DateTime day, int after)
        {
            var gaps = new List<(int from, int to)>();
            if (!me.workHours.days.Contains(Weekday(day).ToString())) return gaps;
            var busy = me.entries.Where(x => x.date == Key(day) && !string.IsNullOrEmpty(x.start))
                .Select(x => (from: Minute(x.start) - me.workHours.buffer, to: Minute(Item.EndOf(x)) + me.workHours.buffer)).OrderBy(x => x.from).ToList();
            foreach (var span in me.workHours.hours.Split(','))
            {
                var ends = span.Split('-');
                int cursor = Math.Max(Minute(ends[0]), after), end = Minute(ends[1]);
                foreach (var b in busy) { if (b.from > cursor && cursor < end) gaps.Add((cursor, Math.Min(b.from, end))); cursor = Math.Max(cursor, b.to); }
                if (cursor < end) gaps.Add((cursor, end));
            }
            return gaps;
        }

        /// <summary>The work hours as SlotHours reads them, with `dates` the work days as 一…日.</summary>
        public static object Hours(Account me) => new { me.workHours.days, me.workHours.hours, me.workHours.buffer, dates = string.Concat(me.workHours.days.Where(c => c >= '1' && c <= '7').Select(c => "一二三四五六日"[c - '1'])) };
        /// <summary>Ten hex characters naming one parse.</summary>
        public static string Serial(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 10).ToLowerInvariant();
        public static int Weekday(DateTime day) => ((int)day.DayOfWeek + 6) % 7 + 1;
        public static string Key(DateTime day) => day.ToString("yyyy-MM-dd");
        public static int Minute(string clock) => (int)TimeSpan.Parse(clock).TotalMinutes;
        public static string Clock(int minute) => (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        static DateTime At(string date, string clock) => DateTime.Parse(date).AddMinutes(Minute(clock));
    }

    /// <summary>An overlap of a capture item (index from 1) with the stored entry entryId.</summary>
    public class CaptureConflict
    {
        public int index { get; set; } public string action { get; set; } public long entryId { get; set; }
        [JsonConverter(typeof(WallClockDate))] public DateTime conflictStart { get; set; }
        [JsonConverter(typeof(WallClockDate))] public DateTime conflictEnd { get; set; }
    }

    /// <summary>
    /// A wall-clock time in the "\/Date(ms)\/" form the program's JavaScriptSerializer reads as a
    /// DateTime; it reads it as UTC, so the wall time is sent as if it were UTC.
    /// </summary>
    public class WallClockDate : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTime.UnixEpoch.AddMilliseconds(long.Parse(Regex.Match(reader.GetString(), @"-?\d+").Value));
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteRawValue("\"\\/Date(" + (long)(value - DateTime.UnixEpoch).TotalMilliseconds + ")\\/\"");
    }
}
