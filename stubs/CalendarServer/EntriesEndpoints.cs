/*
 * STAND-IN entry writes of the calendar account server: POST /api/planner/save creates an entry
 * (weeks = that many weekly copies as one series) or updates one (scope "one" or "following"),
 * refuses a time conflict unless allowConflict, answers a resent requestKey with its first reply;
 * DELETE /api/events/{id} moves an entry to the trash. A stale rev is answered 409 with the state.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapEntries(WebApplication app)
        {
            app.MapPost("/api/planner/save", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var item = As<Item>(body);
                string key = (string)body["requestKey"] ?? "", scope = (string)body["scope"] ?? "one";
                bool allowConflict = (bool?)body["allowConflict"] ?? false;
                lock (Store)
                {
                    if (key.Length > 0 && me.requestKeys.TryGetValue("save:" + key, out var earlier)) return Results.Content((string)earlier, "application/json");
                    var stored = item.id > 0 ? me.Find(item.id) : null;
                    if (item.id > 0 && stored == null) return Error("日程不存在或已删除。", 404);
                    if (stored != null && stored.rev != item.rev) return Stale(me);
                    // What the save would store: the edited entry (and, for "following", the later
                    // members of its series), or the new entry and its weekly copies.
                    var writes = new List<Item>();
                    if (stored != null)
                    {
                        writes.Add(Edited(stored.Copy(), item, item.date, true));
                        if (scope == "following" && !string.IsNullOrEmpty(stored.series))
                            foreach (var member in me.entries.Where(x => x.series == stored.series && x.seriesIndex > stored.seriesIndex))
                                writes.Add(Edited(member.Copy(), item, WeekMoved(item.date, 7 * (member.seriesIndex - stored.seriesIndex)), false));
                    }
                    else
                    {
                        int weeks = Math.Max(1, item.weeks);
                        if (weeks > 1 && string.IsNullOrEmpty(item.series)) item.series = Guid.NewGuid().ToString();
                        for (int k = 0; k < weeks; k++) { var copy = item.Copy(); copy.date = WeekMoved(item.date, 7 * k); if (weeks > 1) copy.seriesIndex = k; writes.Add(copy); }
                    }
                    var conflicts = writes.SelectMany(w => me.Overlaps(w).Where(x => writes.All(y => y.id != x.id)))
                        .Select(x => x.date + " " + x.start + "–" + Item.EndOf(x) + " 「" + x.title + "」").Distinct().ToArray();
                    bool saved = conflicts.Length == 0 || allowConflict;
                    if (saved) foreach (var w in writes) if (w.id == 0) me.Add(w); else { var target = me.Find(w.id); Edited(target, w, w.date, true); me.Touch(target); }
                    var reply = StateNode(me);
                    reply["saved"] = saved; reply["conflicts"] = new JsonArray(conflicts.Select(c => (JsonNode)c).ToArray()); reply["modified"] = saved ? writes.Count : 0;
                    var text = reply.ToJsonString(Json);
                    // A refused save is not remembered, so the confirmed retry under the same key saves.
                    if (saved && key.Length > 0) me.requestKeys["save:" + key] = text;
                    return Results.Content(text, "application/json");
                }
            });
            app.MapDelete("/api/events/{id:long}", async (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                long rev = (long?)body["rev"] ?? 0; string key = (string)body["requestKey"] ?? "";
                lock (Store)
                {
                    if (key.Length > 0 && me.requestKeys.TryGetValue("delete:" + key, out var earlier)) return Results.Content((string)earlier, "application/json");
                    var stored = me.Find(id);
                    if (stored == null) return Error("日程不存在或已删除。", 404);
                    if (rev > 0 && rev != stored.rev) return Stale(me);
                    var text = new JsonObject { ["trashId"] = me.Remove(stored).trashId }.ToJsonString(Json);
                    if (key.Length > 0) me.requestKeys["delete:" + key] = text;
                    return Results.Content(text, "application/json");
                }
            });
        }

        /// <summary>The account's state as a JSON object (call inside lock(Store)).</summary>
        static JsonObject StateNode(Account me) { var state = State(me); return JsonSerializer.SerializeToNode(state, state.GetType(), Json).AsObject(); }
        /// <summary>409: the write was made against an older rev; the reply carries the current state.</summary>
        static IResult Stale(Account me) { var reply = StateNode(me); reply["error"] = "日程已在其他设备更新，请核对后再保存。"; return Results.Content(reply.ToJsonString(Json), "application/json", null, 409); }
        /// <summary>Takes the edited fields of from into target on the given date (done only for the entry itself).</summary>
        static Item Edited(Item target, Item from, string date, bool done)
        {
            target.title = from.title; target.date = date; target.start = from.start; target.end = from.end;
            target.notes = from.notes; target.color = from.color; target.reminder = from.reminder;
            if (done) target.done = from.done;
            return target;
        }
    }
}
