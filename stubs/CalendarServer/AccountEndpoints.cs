/*
 * STAND-IN sign-in service of the calendar account server: register (any non-empty invite),
 * login, logout, external-access revoke, and the account's whole state at GET /api/events.
 */
using System.Text.Json.Nodes;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        static partial void MapAccount(WebApplication app)
        {
            app.MapPost("/api/register", async (HttpRequest request) =>
            {
                var body = await Body(request);
                string name = ((string)body["name"] ?? "").Trim(), password = (string)body["password"] ?? "", invite = (string)body["invite"] ?? "";
                if (name.Length == 0) return Error("请填写用户名。");
                if (password.Length < 10) return Error("密码至少 10 个字符。");
                if (invite.Trim().Length == 0) return Error("需要邀请码。");
                lock (Store)
                {
                    if (Store.accounts.ContainsKey(name)) return Error("用户名已被使用。", 409);
                    var account = Store.accounts[name] = new Account { name = name, password = password };
                    return SignedIn(account);
                }
            });
            app.MapPost("/api/login", async (HttpRequest request) =>
            {
                var body = await Body(request);
                string name = ((string)body["name"] ?? "").Trim(), password = (string)body["password"] ?? "";
                lock (Store)
                {
                    if (!Store.accounts.TryGetValue(name, out var account) || account.password != password) return Error("用户名或密码不正确。", 401);
                    return SignedIn(account);
                }
            });
            app.MapPost("/api/logout", (HttpContext http) =>
            {
                if (Me(http) == null) return Unauthorized();
                lock (Store) Store.tokens.Remove(http.Request.Headers.Authorization.ToString().Substring(7).Trim());
                return Results.Json(new { ok = true }, Json);
            });
            app.MapPost("/api/mcp/revoke", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) foreach (var token in Store.tokens.Where(x => x.Value == me.name).Select(x => x.Key).ToList()) Store.tokens.Remove(token);
                return Results.Json(new { ok = true }, Json);
            });
            app.MapGet("/api/events", (HttpContext http) =>
            {
                var me = Me(http);
                if (me == null) return Unauthorized();
                lock (Store) return Results.Json(State(me), Json);
            });
        }

        /// <summary>The sign-in reply: a new token, the name, and the account's state as data.</summary>
        static IResult SignedIn(Account account) =>
            Results.Json(new { token = Store.Issue(account), name = account.name, warning = "", data = State(account) }, Json);

        /// <summary>The account's state as GET /api/events answers it (call inside lock(Store)).</summary>
        public static object State(Account me) =>
            new { events = me.entries.OrderBy(x => x.date).ThenBy(x => x.start).ToList(), term = me.term, revision = me.revision, used = me.Used(), quota = me.quota, unchanged = false };
    }
}
