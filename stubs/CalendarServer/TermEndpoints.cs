/*
 * STAND-IN term timetable of the calendar account server: POST /api/planner/term reads course lines
 * such as "数据结构 周二 10:15-11:40 2-16双 天璇楼201" (a plain stand-in, not the real parser) into
 * dated classes, and POST /api/planner/batch stores a batch of entries and the term.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        /// <summary>Name, weekday, time range, week list (单 odd / 双 even weeks) and an optional place.</summary>
        static readonly Regex CourseLine = new Regex(@"^(?<name>.+?)\s+(?:周|星期)(?<day>[一二三四五六日天])\s+(?<from>\d{1,2}:\d{2})\s*[-–~]\s*(?<to>\d{1,2}:\d{2})\s+(?<weeks>\d[\d,，、\-单双]*)(?:\s+(?<place>.+))?$");
        static readonly Regex WeekPart = new Regex(@"^(?<a>\d+)(?:-(?<b>\d+))?(?<kind>[单双]?)$");

        static partial void MapTerm(WebApplication app)
        {
            app.MapPost("/api/planner/term", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                if (!DateTime.TryParseExact((string)body["start"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return Error("请选择开学日期。");
                int weeks = (int?)body["weeks"] ?? 0, reminder = (int?)body["reminder"] ?? 0;
                if (weeks < 1 || weeks > 52) return Error("学期周数应为 1 至 52。");
                // Week 1 begins on the Monday of the start date's week.
                var monday = start.AddDays(-(((int)start.DayOfWeek + 6) % 7));
                var classes = new List<Item>();
                var lines = ((string)body["text"] ?? "").Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.Length == 0) continue;
                    var m = CourseLine.Match(line);
                    var numbers = m.Success ? TermWeeks(m.Groups["weeks"].Value, weeks) : null;
                    if (numbers == null || !TimeSpan.TryParse(m.Groups["from"].Value, out var from) || !TimeSpan.TryParse(m.Groups["to"].Value, out var to) || to <= from)
                        return Error($"第 {i + 1} 行无法识别：{line}");
                    int weekday = Math.Min("一二三四五六日天".IndexOf(m.Groups["day"].Value) + 1, 7);
                    foreach (var n in numbers)
                        classes.Add(new Item
                        {
                            date = monday.AddDays(7 * (n - 1) + weekday - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), weekNo = n,
                            start = from.ToString(@"hh\:mm"), end = to.ToString(@"hh\:mm"), title = m.Groups["name"].Value.Trim(),
                            notes = m.Groups["place"].Value.Trim(), isCourse = true, reminder = reminder
                        });
                }
                var term = new Term { start = monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), weeks = weeks };
                return Results.Json(new { term, events = classes.OrderBy(x => x.date).ThenBy(x => x.start).ToList() }, Json);
            });

            app.MapPost("/api/planner/batch", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var items = As<List<Item>>(body["events"]) ?? new List<Item>();
                var key = (string)body["requestKey"];
                bool allowConflict = (bool?)body["allowConflict"] ?? false;
                lock (Store)
                {
                    if (key != null && me.requestKeys.TryGetValue(key, out var given)) return Results.Json(given, Json);
                    var conflicts = items.SelectMany(x => me.Overlaps(x).Select(o => $"{x.date} {x.start} {x.title} 与 {o.start} {o.title} 时间重叠")).ToArray();
                    if (conflicts.Length > 0 && !allowConflict) return Results.Json(new { saved = false, conflicts }, Json);
                    foreach (var item in items) me.Add(item);
                    var term = As<Term>(body["term"]);
                    if (term != null) me.term = term;
                    object reply = new { saved = true, conflicts };
                    if (key != null) me.requestKeys[key] = reply;
                    return Results.Json(reply, Json);
                }
            });
        }

        /// <summary>The week numbers of "2-16双", "1-16", "1-15单" or "1,3,5-8", or null when a part does not read or passes the last week.</summary>
        static List<int> TermWeeks(string text, int last)
        {
            var numbers = new SortedSet<int>();
            foreach (var part in text.Split(',', '，', '、'))
            {
                var m = WeekPart.Match(part);
                if (!m.Success) return null;
                int a = int.Parse(m.Groups["a"].Value), b = m.Groups["b"].Success ? int.Parse(m.Groups["b"].Value) : a;
                if (a < 1 || b < a || b > last) return null;
                for (int n = a; n <= b; n++)
                    if (m.Groups["kind"].Value == "" || n % 2 == (m.Groups["kind"].Value == "单" ? 1 : 0)) numbers.Add(n);
            }
            return numbers.Count == 0 ? null : numbers.ToList();
        }
    }
}
