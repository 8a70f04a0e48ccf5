/*
 * STAND-IN for the calendar account server that Cydalor talks to (cfg.server). It is not the real
 * service: one in-memory store of accounts, entries, trash, undo log, templates and work hours,
 * serving the /api/... and /api/v1/... endpoints the program calls. Sign-in parts answer plainly.
 * Listens on http://127.0.0.1:8765 unless --urls says otherwise.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalendarServer;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:8765");
builder.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.PropertyNamingPolicy = null; });
var app = builder.Build();
Endpoints.Map(app);
app.Run();

namespace CalendarServer
{
    /// <summary>
    /// Each area of the program maps its endpoints in a file of its own (a partial Map* method).
    /// </summary>
    public static partial class Endpoints
    {
        public static readonly Store Store = new Store();
        public static void Map(WebApplication app)
        {
            MapAccount(app); MapEntries(app); MapWeek(app); MapUndo(app); MapCapture(app);
            MapTerm(app); MapTrash(app); MapSecurity(app);
        }
        static partial void MapAccount(WebApplication app);
        static partial void MapEntries(WebApplication app);
        static partial void MapWeek(WebApplication app);
        static partial void MapUndo(WebApplication app);
        static partial void MapCapture(WebApplication app);
        static partial void MapTerm(WebApplication app);
        static partial void MapTrash(WebApplication app);
        static partial void MapSecurity(WebApplication app);
        /// <summary>The mode "batch" branch of PATCH /api/v1/entries/calendar/save (quick capture).</summary>
        static partial void SaveCaptureBatch(Account me, JsonObject body, ref IResult result);

        /// <summary>The account of the request's bearer token, or null (the caller answers 401).</summary>
        public static Account Me(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header.Substring(7).Trim() : "";
            lock (Store) return Store.tokens.TryGetValue(token, out var name) ? Store.accounts[name] : null;
        }
        /// <summary>The request body as a JSON object ({} when empty).</summary>
        public static async Task<JsonObject> Body(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null };
        public static T As<T>(JsonNode node) => node == null ? default : node.Deserialize<T>(Json);
        public static IResult Unauthorized() => Results.Json(new { error = "请先登录" }, Json, statusCode: 401);
        public static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, Json, statusCode: status);
    }
}
