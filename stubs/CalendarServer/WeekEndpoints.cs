/*
 * STAND-IN endpoints of the calendar account server for the week grid and the entry shortcuts:
 * patch one entry under a version check, save a new entry on a date, move/delay/recurring-day
 * through the calendar save, and copy an entry to another date.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapWeek(WebApplication app)
        {
            // One entry as stored (the capture extend path reads its version, start and end).
            app.MapGet("/api/v1/entries/{id:long}", (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) { var item = me.Find(id); return item == null ? Error("日程不存在或已删除。", 404) : Results.Json(item, Json); }
            });

            // Changes the given fields of one entry; a version other than expectedVersion is 412.
            app.MapMethods("/api/v1/entries/{id:long}", new[] { "PATCH" }, async (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                lock (Store)
                {
                    var item = me.Find(id);
                    if (item == null) return Error("日程不存在或已删除。", 404);
                    if (body["expectedVersion"] != null && (int)body["expectedVersion"] != item.version) return Error("期间有改动，请刷新后重试。", 412);
                    var merged = JsonSerializer.SerializeToNode(item, Json).AsObject();
                    foreach (var pair in body["values"] as JsonObject ?? new JsonObject())
                    {
                        merged[pair.Key] = pair.Value?.DeepClone();
                    }
                    var next = As<Item>(merged);
                    me.entries[me.entries.IndexOf(item)] = next;
                    me.Touch(next);
                    return Results.Json(next, Json);
                }
            });

            // kind "date": saves body.item unless it overlaps a stored entry; replies {conflicts, undo}.
            app.MapPost("/api/v1/entries/save", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var item = As<Item>(body["item"]);
                if (item == null || string.IsNullOrWhiteSpace(item.title) || !WeekDate(item.date, out _)) return Error("请填写日程内容和日期。");
                lock (Store)
                {
                    var conflicts = WeekConflicts(me, new[] { item });
                    if (conflicts.Count > 0) return Results.Json(new { conflicts, undo = (UndoRecord)null }, Json);
                    me.Add(item);
                    return Results.Json(new { conflicts, undo = RecordUndo(me, "新建", null, new Item[0], new[] { item.id }), item }, Json);
                }
            });

            // The calendar save: the capture batch (SaveCaptureBatch, CaptureEndpoints.cs), move, delay and recurring-day.
            app.MapMethods("/api/v1/entries/calendar/save", new[] { "PATCH" }, async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                if ((string)body["mode"] == "batch")
                {
                    IResult result = null;
                    SaveCaptureBatch(me, body, ref result);
                    if (result != null) return result;
                }
                var action = (string)body["action"] ?? (string)body["kind"];
                var key = (string)body["key"];
                lock (Store)
                {
                    if (key != null && me.requestKeys.TryGetValue("calendar:" + key, out var given)) return Results.Json(given, Json);
                    return action switch
                    {
                        "move" or "delay" => WeekShift(me, body, action, key),
                        "recurring-day" => WeekRecurringDay(me, body),
                        _ => Error("不支持的操作。")
                    };
                }
            });

            // Copies an entry to body.target ("yyyy-MM-dd"); a repeated key gives the first reply.
            app.MapPost("/api/v1/entries/{id:long}/copy", async (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var key = (string)body["key"];
                lock (Store)
                {
                    if (key != null && me.requestKeys.TryGetValue("copy:" + key, out var given)) return Results.Json(given, Json);
                    var item = me.Find(id);
                    if (item == null) return Error("日程不存在或已删除。", 404);
                    if (!WeekDate((string)body["target"], out var target)) return Error("请选择日期。");
                    var copy = item.Copy();
                    copy.endDate = WeekMoved(copy.endDate, (target - DateTime.ParseExact(item.date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).Days);
                    copy.date = target.ToString("yyyy-MM-dd"); copy.series = null; copy.seriesIndex = 0;
                    me.Add(copy);
                    object reply = new { conflicts = new object[0], undo = RecordUndo(me, "复制", key, new Item[0], new[] { copy.id }), item = copy };
                    if (key != null) me.requestKeys["copy:" + key] = reply;
                    return Results.Json(reply, Json);
                }
            });
        }

        /// <summary>
        /// move: the entry (and with moveFollowing the later members of its series) to body.target;
        /// delay: the entry 15 minutes later on body.target, its clock wrapping past midnight.
        /// moveVersion must be the entry's version (412 otherwise). Call inside lock(Store).
        /// </summary>
        static IResult WeekShift(Account me, JsonObject body, string action, string key)
        {
            var item = me.Find((long?)body["moveId"] ?? 0);
            if (item == null) return Error("日程不存在或已删除。", 404);
            if (body["moveVersion"] != null && (int)body["moveVersion"] != item.version) return Error("期间有改动，已取消。", 412);
            if (!WeekDate((string)body["target"], out var target)) return Error("请选择日期。");
            var days = (target - DateTime.ParseExact(item.date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).Days;
            var group = action == "move" && (bool?)body["moveFollowing"] == true && !string.IsNullOrEmpty(item.series)
                ? me.entries.Where(x => x.series == item.series && x.seriesIndex >= item.seriesIndex).ToList() : new List<Item> { item };
            var before = group.Select(x => x.Copy()).ToList();
            foreach (var x in group)
            {
                x.date = WeekMoved(x.date, days); x.endDate = WeekMoved(x.endDate, days);
                if (action == "delay")
                {
                    int start = Capture.Minute(x.start), next = (start + 15) % 1440;
                    if (!string.IsNullOrEmpty(x.end)) x.end = Capture.Clock(Math.Min(1439, next + Capture.Minute(x.end) - start));
                    x.start = Capture.Clock(next);
                }
                me.Touch(x);
            }
            object reply = new { conflicts = new object[0], undo = RecordUndo(me, action == "delay" ? "延后" : "改期", key, before, new long[0]) };
            if (key != null) me.requestKeys["calendar:" + key] = reply;
            return Results.Json(reply, Json);
        }

        /// <summary>
        /// recurring-day: moves the entry (mode "occurrence") or its whole series (mode "series") by
        /// the days from its date to target, with start/end minutes when timeChanged. Nothing moves
        /// when the new places overlap other entries. Call inside lock(Store).
        /// </summary>
        static IResult WeekRecurringDay(Account me, JsonObject body)
        {
            var item = me.Find((long?)body["movedId"] ?? 0);
            if (item == null) return Error("日程不存在或已删除。", 404);
            if (!WeekDate((string)body["target"], out var target)) return Error("请选择日期。");
            var days = (target - DateTime.ParseExact(item.date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).Days;
            var timed = (bool?)body["timeChanged"] == true;
            var group = (string)body["mode"] == "series" && !string.IsNullOrEmpty(item.series) ? me.entries.Where(x => x.series == item.series).ToList() : new List<Item> { item };
            var moved = group.Select(x =>
            {
                var y = x.Copy(); y.date = WeekMoved(y.date, days); y.endDate = WeekMoved(y.endDate, days);
                if (timed) { y.start = Capture.Clock((int?)body["start"] ?? 0); y.end = Capture.Clock((int?)body["end"] ?? 0); }
                return y;
            }).ToList();
            var conflicts = WeekConflicts(me, moved, group.Select(x => x.id).ToList());
            if (conflicts.Count > 0) return Results.Json(new { conflicts, undo = (UndoRecord)null }, Json);
            var before = group.Select(x => x.Copy()).ToList();
            foreach (var y in moved) { me.entries[me.entries.FindIndex(x => x.id == y.id)] = y; me.Touch(y); }
            return Results.Json(new { conflicts, undo = RecordUndo(me, "改期", null, before, new long[0]) }, Json);
        }

        /// <summary>
        /// The stored entries the given ones would overlap (leaving out the ids in skip), as the
        /// ConflictPair the program reads. Call inside lock(Store).
        /// </summary>
        static List<object> WeekConflicts(Account me, IEnumerable<Item> items, List<long> skip = null) =>
            items.SelectMany((item, index) => me.Overlaps(item).Where(x => skip == null || !skip.Contains(x.id))
                .Select(x => (object)new { index, action = "conflict", conflictStart = x.date + "T" + x.start + ":00", conflictEnd = x.date + "T" + Item.EndOf(x) + ":00", entryId = x.id })).ToList();

        static bool WeekDate(string text, out DateTime date) => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        /// <summary>A "yyyy-MM-dd" date moved by days; null and "" stay as they are.</summary>
        static string WeekMoved(string date, int days) => string.IsNullOrEmpty(date) ? date : DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd");
    }
}
