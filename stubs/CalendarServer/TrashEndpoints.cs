/*
 * STAND-IN recently deleted, import and export of the calendar account server: the trash listing
 * and restore, a plain import of json/csv/tsv/txt files and of the exported workbook (preview,
 * then store without duplicates), and the export as JSON or as a one-sheet workbook.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapTrash(WebApplication app)
        {
            // Each listed item carries its trash id as `id`: that is the id /api/trash/restore takes,
            // as the trashId a delete answers with.
            app.MapGet("/api/trash", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store)
                {
                    var listed = me.trash.Where(x => x.deleted >= DateTime.UtcNow.AddDays(-30)).Select(x => { var copy = x.item.Copy(); copy.id = x.trashId; return copy; }).ToList();
                    return Results.Json(new { events = listed }, Json);
                }
            });
            app.MapPost("/api/trash/restore", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                long id = (long?)body["id"] ?? 0;
                lock (Store)
                {
                    var removed = me.trash.FirstOrDefault(x => x.trashId == id);
                    if (removed == null) return Error("这条日程已不在最近删除中。", 404);
                    me.trash.Remove(removed);
                    me.entries.Add(removed.item);
                    me.Touch(removed.item);
                    return Results.Json(new { ok = true, id = removed.item.id }, Json);
                }
            });

            app.MapPost("/api/import/preview", async (HttpContext http) =>
            {
                if (Me(http) == null) return Unauthorized();
                var form = await http.Request.ReadFormAsync();
                var file = form.Files["file"];
                if (file == null) return Error("没有收到文件。");
                string text;
                using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8)) text = await reader.ReadToEndAsync();
                var kind = Path.GetExtension(file.FileName).ToLowerInvariant();
                var found = new List<Item>();
                var issues = new List<string>();
                if (kind == ".json")
                {
                    JsonNode root;
                    try { root = JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return Error("文件不是有效的 JSON。"); }
                    foreach (var item in As<List<Item>>(root?["events"]) ?? new List<Item>())
                        if (Readable(item)) found.Add(item); else issues.Add($"无法识别：{item.date} {item.title}");
                }
                else if (kind == ".csv" || kind == ".tsv" || kind == ".txt") ReadLines(text, kind, found, issues);
                else if (kind == ".xlsx") ReadWorkbook(file.OpenReadStream(), found, issues);
                else return Error("暂不支持导入这种文件，请使用 json、csv、tsv 或 txt。");
                return Results.Json(new { events = found, issues }, Json);
            });
            app.MapPost("/api/import", async (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                var body = await Body(http.Request);
                int added = 0, skipped = 0;
                lock (Store)
                {
                    foreach (var item in As<List<Item>>(body["events"]) ?? new List<Item>())
                    {
                        // An entry with the same date, times and title as a stored one is a duplicate.
                        if (!Readable(item) || me.entries.Any(x => x.date == item.date && x.start == item.start && x.end == item.end && x.title == item.title)) { skipped++; continue; }
                        me.Add(item);
                        added++;
                    }
                }
                return Results.Json(new { added, skipped }, Json);
            });

            app.MapGet("/api/export", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) return Results.Json(State(me), Json);
            });
            app.MapGet("/api/export.xlsx", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                List<Item> rows;
                lock (Store) rows = me.entries.OrderBy(x => x.date).ThenBy(x => x.start).Select(x => x.Copy()).ToList();
                return Results.Json(new { file = Convert.ToBase64String(Workbook(rows)) }, Json);
            });
        }

        /// <summary>A date "yyyy-MM-dd", a title, and start/end each empty or "HH:mm".</summary>
        static bool Readable(Item x) =>
            x != null && DateTime.TryParseExact(x.date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && !string.IsNullOrWhiteSpace(x.title)
            && Regex.IsMatch(x.start ?? "", @"^(\d{2}:\d{2})?$") && Regex.IsMatch(x.end ?? "", @"^(\d{2}:\d{2})?$");

        /// <summary>
        /// csv/tsv rows are "date,start,end,title[,notes]". txt lines are the program's text export
        /// ("[date]" heads, "[x] 09:00-10:00 title" lines) or "date [start[-end]] title" lines.
        /// A line that does not read becomes an issue.
        /// </summary>
        static void ReadLines(string text, string kind, List<Item> found, List<string> issues)
        {
            var lines = text.Split('\n');
            string day = null;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.All(c => c == '-')) continue;
                Item item;
                if (kind != ".txt")
                {
                    var cells = line.Split(kind == ".csv" ? ',' : '\t').Select(c => c.Trim().Trim('"')).ToArray();
                    item = cells.Length < 4 ? null : new Item { date = cells[0], start = cells[1], end = cells[2], title = cells[3], notes = cells.Length > 4 ? cells[4] : "" };
                }
                else
                {
                    var head = Regex.Match(line, @"^\[(\d{4}-\d{2}-\d{2})\]$");
                    if (head.Success) { day = head.Groups[1].Value; continue; }
                    var m = Regex.Match(line, @"^(?:(?<date>\d{4}-\d{2}-\d{2})\s+)?(?<done>\[x\]\s*)?(?:(?<start>\d{2}:\d{2})(?:\s*[-–]\s*(?<end>\d{2}:\d{2}))?\s+)?(?<title>.+)$");
                    item = new Item { date = m.Groups["date"].Success ? m.Groups["date"].Value : day, done = m.Groups["done"].Success, start = m.Groups["start"].Value, end = m.Groups["end"].Value, title = m.Groups["title"].Value };
                }
                if (Readable(item)) found.Add(item); else issues.Add($"第 {i + 1} 行：{line}");
            }
        }

        /// <summary>The rows after the heading of the sheet Workbook writes: date, start, end, title, notes and done (是); a row that does not read becomes an issue.</summary>
        static void ReadWorkbook(Stream stream, List<Item> found, List<string> issues)
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            foreach (var row in XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).Descendants(Sheet + "row").Skip(1))
            {
                var cells = row.Elements(Sheet + "c").Select(c => c.Value).ToArray();
                var item = cells.Length < 6 ? null : new Item { date = cells[0], start = cells[1], end = cells[2], title = cells[3], notes = cells[4], done = cells[5] == "是" };
                if (Readable(item)) found.Add(item); else issues.Add($"第 {row.Attribute("r").Value} 行：{string.Join(",", cells)}");
            }
        }

        static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>The plainest workbook: one sheet of date, start, end, title, notes and done, as inline strings.</summary>
        static byte[] Workbook(List<Item> rows)
        {
            XNamespace main = Sheet, rel = "http://schemas.openxmlformats.org/package/2006/relationships";
            XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", types = "http://schemas.openxmlformats.org/package/2006/content-types";
            var table = new[] { new[] { "日期", "开始", "结束", "标题", "备注", "完成" } }
                .Concat(rows.Select(x => new[] { x.date, x.start, x.end, x.title, x.notes ?? "", x.done ? "是" : "" })).ToList();
            var sheet = new XElement(main + "worksheet", new XElement(main + "sheetData", table.Select((cells, y) => new XElement(main + "row", new XAttribute("r", y + 1),
                cells.Select((value, c) => new XElement(main + "c", new XAttribute("r", (char)('A' + c) + (y + 1).ToString()), new XAttribute("t", "inlineStr"), new XElement(main + "is", new XElement(main + "t", value ?? ""))))))));
            var parts = new Dictionary<string, XElement>
            {
                ["[Content_Types].xml"] = new XElement(types + "Types",
                    new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))),
                ["_rels/.rels"] = new XElement(rel + "Relationships", new XElement(rel + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", r.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))),
                ["xl/workbook.xml"] = new XElement(main + "workbook", new XAttribute(XNamespace.Xmlns + "r", r.NamespaceName),
                    new XElement(main + "sheets", new XElement(main + "sheet", new XAttribute("name", "日程"), new XAttribute("sheetId", 1), new XAttribute(r + "id", "rId1")))),
                ["xl/_rels/workbook.xml.rels"] = new XElement(rel + "Relationships", new XElement(rel + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", r.NamespaceName + "/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml"))),
                ["xl/worksheets/sheet1.xml"] = sheet,
            };
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (var writer = XmlWriter.Create(zip.CreateEntry(part.Key).Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true }))
                        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), part.Value).Save(writer);
            return memory.ToArray();
        }
    }
}
