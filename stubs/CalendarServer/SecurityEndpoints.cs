/*
 * STAND-IN account security of the sign-in service: security status, email binding, recovery
 * codes, two-step setup, sessions and password change. Sessions are the account's tokens; a
 * session's id is a hash of its token. It sends no mail (a mailed code is written to the console)
 * and accepts any six-digit authenticator code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalendarServer
{
    public static partial class Endpoints
    {
        /// <summary>Security state of one account, kept by account name beside the Store.</summary>
        class Guard { public string email = "", secret, mailCode; public int recoveryCodes; public bool mfa; public List<string> log = new List<string>(); }
        static readonly Dictionary<string, Guard> guards = new Dictionary<string, Guard>();

        static partial void MapSecurity(WebApplication app)
        {
            app.MapGet("/api/v1/auth/security", (HttpContext http) => Secure(http, null, (me, g, body, token) => new { email = g.email, recoveryCodes = g.recoveryCodes, mfa = g.mfa }));
            app.MapPost("/api/v1/auth/logout", (HttpContext http) => Secure(http, null, (me, g, body, token) => { Store.tokens.Remove(token); return new { ok = true }; }));
            app.MapPost("/api/v1/auth/email", async (HttpContext http, HttpRequest request) => Secure(http, await Body(request), (me, g, body, token) =>
            {
                var email = ((string)body["email"] ?? "").Trim();
                if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+$")) return Error("邮箱格式不正确。");
                g.email = email; Log(g, "绑定邮箱 " + email);
                return new { email };
            }));
            app.MapPost("/api/v1/auth/recovery", (HttpContext http) => Secure(http, null, (me, g, body, token) =>
            {
                var codes = Enumerable.Range(0, 10).Select(i => Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant().Insert(4, "-")).ToArray();
                g.recoveryCodes = codes.Length; Log(g, "重新生成恢复码");
                return new { codes };
            }));
            app.MapPost("/api/v1/auth/totp", (HttpContext http) => Secure(http, null, (me, g, body, token) =>
            {
                g.secret = new string(RandomNumberGenerator.GetBytes(16).Select(b => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[b % 32]).ToArray());
                return new { secret = g.secret };
            }));
            app.MapPost("/api/v1/auth/totp/confirm", async (HttpContext http, HttpRequest request) => Secure(http, await Body(request), (me, g, body, token) =>
            {
                if (g.secret == null) return Error("请先生成验证器。");
                if (!Regex.IsMatch((string)body["code"] ?? "", @"^\d{6}$")) return Error("请输入验证器上的 6 位验证码。");
                g.mfa = true; Log(g, "启用两步验证（验证器）");
                return new { mfa = true };
            }));
            app.MapPost("/api/v1/auth/mfa/email", (HttpContext http) => Secure(http, null, (me, g, body, token) =>
            {
                if (g.email == "") return Error("请先绑定邮箱。");
                g.mailCode = RandomNumberGenerator.GetInt32(1000000).ToString("000000");
                Console.WriteLine("[stand-in mail] " + g.email + " 验证码 " + g.mailCode);
                return new { sent = true };
            }));
            app.MapPost("/api/v1/auth/mfa/email/confirm", async (HttpContext http, HttpRequest request) => Secure(http, await Body(request), (me, g, body, token) =>
            {
                if (g.mailCode == null || (string)body["code"] != g.mailCode) return Error("验证码不正确。");
                g.mailCode = null; g.mfa = true; Log(g, "启用两步验证（邮箱）");
                return new { mfa = true };
            }));
            // The password form and session list of the password-and-devices dialog.
            app.MapPost("/api/security/change", async (HttpContext http, HttpRequest request) => Secure(http, await Body(request), (me, g, body, token) =>
            {
                switch ((string)body["action"])
                {
                    case "list": break;
                    case "remove": case "undo": End(me, g, (string)body["id"]); break;
                    case "change": var refused = ChangePassword(me, g, token, (string)body["first"], (string)body["second"]); if (refused != null) return refused; break;
                }
                return new { sessions = Sessions(me, token), history = Store.signIns.Where(x => x.account == me.name).Reverse().Take(20).Select(x => new { id = Id(x.token), label = x.time.ToString("yyyy-MM-dd HH:mm") + " 登录" + (Store.tokens.ContainsKey(x.token) ? "" : " · 已结束"), current = x.token == token }).ToList() };
            }));
            // The security panel: devices, external-app authorisations (none are issued here), the log.
            app.MapPost("/api/security", async (HttpContext http, HttpRequest request) => Secure(http, await Body(request), (me, g, body, token) =>
            {
                switch ((string)body["action"])
                {
                    case "list": break;
                    case "others": EndOthers(me, token); Log(g, "注销其他设备"); break;
                    case "remove": case "revoke": End(me, g, (string)body["id"]); break;
                    case "password": var refused = ChangePassword(me, g, token, (string)body["current"], (string)body["password"]); if (refused != null) return refused; break;
                }
                return new { devices = Sessions(me, token), apps = new object[0], history = g.log.AsEnumerable().Reverse().Take(20).ToList() };
            }));
        }

        /// <summary>Answers 401 without a valid token; otherwise runs act under the Store lock and answers its object as JSON (or the IResult it gives).</summary>
        static IResult Secure(HttpContext http, JsonObject body, Func<Account, Guard, JsonObject, string, object> act)
        {
            var me = Me(http);
            if (me == null) return Unauthorized();
            lock (Store)
            {
                if (!guards.TryGetValue(me.name, out var g)) guards[me.name] = g = new Guard();
                var reply = act(me, g, body ?? new JsonObject(), http.Request.Headers.Authorization.ToString().Substring(7).Trim());
                return reply as IResult ?? Results.Json(reply, Json);
            }
        }
        static string Id(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).Substring(0, 16).ToLowerInvariant();
        static void Log(Guard g, string text) => g.log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + text);
        static object Sessions(Account me, string token) => Store.tokens.Where(x => x.Value == me.name).Select(x => new
        {
            id = Id(x.Key),
            label = "登录于 " + (Store.signIns.FirstOrDefault(s => s.token == x.Key)?.time.ToString("yyyy-MM-dd HH:mm") ?? "—") + (x.Key == token ? "（本机）" : ""),
            current = x.Key == token
        }).ToList();
        /// <summary>Ends the account's session with that id (nothing when it has already ended).</summary>
        static void End(Account me, Guard g, string id)
        {
            foreach (var t in Store.tokens.Where(x => x.Value == me.name && Id(x.Key) == id).Select(x => x.Key).ToList()) { Store.tokens.Remove(t); Log(g, "注销设备 " + id.Substring(0, 8)); }
        }
        static void EndOthers(Account me, string token)
        {
            foreach (var t in Store.tokens.Where(x => x.Value == me.name && x.Key != token).Select(x => x.Key).ToList()) Store.tokens.Remove(t);
        }
        /// <summary>Checks the current password and the new one's length, sets it and ends the account's other sessions; an error result when refused.</summary>
        static IResult ChangePassword(Account me, Guard g, string token, string current, string next)
        {
            if (current != me.password) return Error("当前密码不正确。");
            if ((next ?? "").Length < 10) return Error("密码至少 10 个字符。");
            me.password = next;
            EndOthers(me, token);
            Log(g, "修改密码，其他设备已退出");
            return null;
        }
    }
}
