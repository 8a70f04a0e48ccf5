/*
 * STAND-IN endpoints of the calendar account server for undo and templates: the newest undoable
 * change, undoing one (by id and serial, or by the planner's request key), and the template list,
 * save and import of /api/v1 beside the planner's template list.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapUndo(WebApplication app)
        {
            app.MapGet("/api/v1/undo", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) return me.undo.Count == 0 ? Error("没有可撤销的操作。", 404) : Results.Json(me.undo[me.undo.Count - 1], Json);
            });
            app.MapPost("/api/v1/undo/{id:long}", async (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var serial = (string)(await Body(http.Request))["serial"];
                lock (Store) return ApplyUndoRecord(me, me.undo.FirstOrDefault(x => x.id == id && (serial == null || x.serial == serial)));
            });
            app.MapPost("/api/planner/undo", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var key = (string)(await Body(http.Request))["requestKey"];
                lock (Store) return ApplyUndoRecord(me, me.undo.FirstOrDefault(x => x.serial == key));
            });

            app.MapGet("/api/v1/templates", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) return Results.Json(me.templates, Json);
            });
            // Saves {name, title, note, duration, reminder}; a template of the same name is replaced.
            app.MapPost("/api/v1/templates/save", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var name = ((string)body["name"] ?? "").Trim();
                lock (Store)
                {
                    var template = me.templates.FirstOrDefault(x => x.name == name);
                    if (template == null) me.templates.Add(template = new TemplateRecord { id = me.templates.Select(x => x.id).DefaultIfEmpty(0).Max() + 1, name = name });
                    template.title = (string)body["title"] ?? ""; template.notes = (string)body["note"] ?? "";
                    template.duration = (int?)body["duration"] ?? 0; template.reminder = (int?)body["reminder"] ?? 0;
                    return Results.Json(template, Json);
                }
            });
            // Creates an entry from the template starting at body.start ("yyyy-MM-ddTHH:mm:ss"); a
            // repeated serial gives the first reply.
            app.MapPost("/api/v1/templates/{id:long}/import", async (HttpContext http, long id) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var serial = (string)body["serial"];
                if (!DateTime.TryParseExact((string)body["start"], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return Error("开始时间格式不正确。");
                lock (Store)
                {
                    if (serial != null && me.requestKeys.TryGetValue("template:" + serial, out var given)) return Results.Json(given, Json);
                    var template = me.templates.FirstOrDefault(x => x.id == id);
                    if (template == null) return Error("模板不存在。", 404);
                    var end = start.AddMinutes(template.duration);
                    var item = me.Add(new Item
                    {
                        date = start.ToString("yyyy-MM-dd"), start = start.ToString("HH:mm"), title = template.title, notes = template.notes, reminder = template.reminder,
                        end = template.duration > 0 ? end.ToString("HH:mm") : "", endDate = end.Date > start.Date ? end.ToString("yyyy-MM-dd") : null
                    });
                    object reply = new { conflicts = new object[0], undo = RecordUndo(me, "导入模板", serial, new Item[0], new[] { item.id }), item };
                    if (serial != null) me.requestKeys["template:" + serial] = reply;
                    return Results.Json(reply, Json);
                }
            });
            // The planner's template list: {} gives the templates as entries; {action:"remove", name}
            // removes the templates of that name (or title, which is what the list shows).
            app.MapPost("/api/planner/templates", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                var action = (string)body["action"];
                lock (Store)
                {
                    if (action == null) return Results.Json(new { events = me.templates.Select(x => new Item { title = x.title, notes = x.notes, reminder = x.reminder }).ToList() }, Json);
                    var name = (string)body["name"];
                    me.templates.RemoveAll(x => x.name == name || x.title == name);
                    return Results.Json(new { ok = true }, Json);
                }
            });
        }

        /// <summary>
        /// Records an undoable change (call inside lock(Store), after the change): undoing puts back
        /// the date, endDate, start and end of the before copies (the whole copy where the entry is
        /// gone) and removes the added ids. serial is the request key, or a new one.
        /// </summary>
        public static UndoRecord RecordUndo(Account me, string label, string serial, IEnumerable<Item> before, IEnumerable<long> added)
        {
            var record = new UndoRecord { id = me.revision, serial = serial ?? Guid.NewGuid().ToString("N"), label = label, before = before.ToList(), added = added.ToList() };
            me.undo.Add(record);
            return record;
        }

        /// <summary>Undoes record (404 when null) and drops it from the log. Call inside lock(Store).</summary>
        static IResult ApplyUndoRecord(Account me, UndoRecord record)
        {
            if (record == null) return Error("没有可撤销的操作。", 404);
            foreach (var kept in record.before)
            {
                var back = me.Find(kept.id);
                if (back != null) { back.date = kept.date; back.endDate = kept.endDate; back.start = kept.start; back.end = kept.end; }
                else { me.trash.RemoveAll(x => x.item.id == kept.id); me.entries.Add(back = kept.Copy()); }
                me.Touch(back);
            }
            foreach (var id in record.added) { var item = me.Find(id); if (item != null) { me.entries.Remove(item); me.revision++; } }
            me.undo.Remove(record);
            return Results.Json(new { ok = true, label = record.label }, Json);
        }
    }
}
