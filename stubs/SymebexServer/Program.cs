// Stand-in for the Symebex server (the cloud that hands out support sessions): redeems
// session codes and carries the heartbeat, chat, remote-control, console and screen reports,
// all in memory, so the agent's jobs can run against it. Team-side routes (api/team/{code}/...)
// let a tester act as the support team. Not the real server: no database, no Tailscale, no auth
// beyond the session token.
//
//   dotnet run --project stubs/SymebexServer -- --port 5080 --codes K7F-P29,ABC-123
using SymebexServer;

var port = 5080;
var codes = new List<string> { "K7F-P29", "ABC-123" };
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--codes") codes = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    else { Console.Error.WriteLine($"unknown option {args[i]}; use --port N --codes A,B"); return 2; }
}

var app = StandIn.Build(port, codes);
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
});
app.Start();
Console.WriteLine($"Symebex stand-in on {string.Join(", ", app.Urls)} - codes {string.Join(", ", codes)}");
app.WaitForShutdown();
return 0;

namespace SymebexServer
{
    using System.Net;
    using System.Security.Cryptography;
    using System.Text.Json;
    using Agent.Core;

    public static class StandIn
    {
        private const string Team = "Symebex support";
        private static readonly JsonSerializerOptions Json =
            new(JsonSerializerDefaults.Web)
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

        private sealed class Visit
        {
            public required string Code, Tracking;
            public int Id;
            public DateTime ExpiresAt;
            public string? Token, Machine;
            public bool Ended;
            public bool Expired => DateTime.UtcNow >= ExpiresAt;
            public RemoteControl Remote = new();
            public ConsoleLink Console = new();
            public JsonElement? Heartbeat, Screen;
            public string? HeartbeatAt, ScreenAt;
            public int Heartbeats, Unread;
            public readonly List<(string Sender, string Text, string At)> Chat = [];
            public string? Gone => Ended ? "This session has ended." : Expired ? "This session has expired." : null;
        }

        private sealed record RedeemBody(string? Code, string? MachineName);
        private sealed record RemoteBody(string? Action, string? Mode, string? Who);
        private sealed record ConsoleBody(string? Action, string? PortName, int Baud, string? Host, int Port);
        private sealed record ChatBody(string? Sender, string? Text);

        /// <summary>The stand-in listening on 127.0.0.1:port (0 = any free port; see app.Urls
        /// once started), accepting exactly these codes. Call Start/Run on the result.</summary>
        public static WebApplication Build(int port, IEnumerable<string> codes)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            var gate = new Lock();
            var visits = new Dictionary<string, Visit>(StringComparer.OrdinalIgnoreCase);
            foreach (var code in codes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                visits[code] = new Visit
                {
                    Code = code, Id = visits.Count + 1, Tracking = "V" + Random(3),
                    ExpiresAt = DateTime.UtcNow.AddHours(8)
                };

            string Base() => app.Urls.FirstOrDefault()?.TrimEnd('/') ?? $"http://127.0.0.1:{port}";

            // ---- agent side -------------------------------------------------------------
            app.MapPost("api/agent/redeem", async (HttpRequest req) =>
            {
                var b = await Body<RedeemBody>(req);
                lock (gate)
                {
                    if (b?.Code is null || !visits.TryGetValue(b.Code.Trim(), out var v))
                        return No(404, "We do not recognise that code.");
                    if (string.IsNullOrWhiteSpace(b.MachineName)) return No(400, "The machine name is missing.");
                    if (v.Machine is not null && !string.Equals(v.Machine, b.MachineName, StringComparison.OrdinalIgnoreCase))
                        return No(409, "This code has already been used.");
                    if (v.Gone is { } why) return No(410, why);
                    v.Machine ??= b.MachineName;
                    v.Token ??= "sx_" + Random(24);
                    return Ok(new SessionInfo
                    {
                        VisitId = v.Id, SessionToken = v.Token, TrackingCode = v.Tracking,
                        VisitTitle = $"Support visit {v.Tracking}", SiteName = "Stand-in site",
                        ExpiresAt = v.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        Chat = new ChatInfo { Url = $"{Base()}/chat/{v.Tracking}" },
                        Tailscale = new TailscaleInfo { LoginServer = $"{Base()}/headscale", AuthKey = "tskey-auth-" + Random(16) }
                    });
                }
            });

            // Every other agent route: Bearer token -> live session, or the refusal.
            IResult Session(HttpRequest req, Func<Visit, IResult> act)
            {
                var auth = req.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    return No(401, "No session token was sent.");
                var token = auth["Bearer ".Length..].Trim();
                lock (gate)
                {
                    var v = visits.Values.FirstOrDefault(x => x.Token == token);
                    if (v is null) return No(401, "This session no longer exists.");
                    return v.Gone is { } why ? No(410, why) : act(v);
                }
            }

            app.MapPost("api/agent/heartbeat", async (HttpRequest req) =>
            {
                var beat = await Body<JsonElement?>(req);
                var valid = beat?.ValueKind == JsonValueKind.Object && Try(() => beat.Value.Deserialize<Heartbeat>());
                return Session(req, v =>
                {
                    if (!valid) return No(400, "That is not a heartbeat.");
                    v.Heartbeat = beat; v.HeartbeatAt = Now(); v.Heartbeats++;
                    return Ok(v.Remote);
                });
            });

            app.MapPost("api/agent/remote", async (HttpRequest req) =>
            {
                var b = await Body<RemoteBody>(req);
                return Session(req, v =>
                {
                    var r = v.Remote;
                    switch (b?.Action)
                    {
                        case "ask" when r.State == "off":
                            v.Remote = new RemoteControl { State = "engineer_asked", Since = Now() }; break;
                        case "cancel" when r.State == "engineer_asked":
                            v.Remote = new RemoteControl(); break;
                        case "allow" when r.State == "team_asked" && b.Mode is "watch" or "control":
                            v.Remote = new RemoteControl
                            {
                                State = b.Mode == "watch" ? "watching" : "controlling",
                                Mode = b.Mode, Who = r.Who, Since = Now()
                            };
                            break;
                        case "allow" when r.State == "team_asked": return No(409, "Allow needs the mode watch or control.");
                        case "deny" when r.State == "team_asked":
                            v.Remote = new RemoteControl(); break;
                        case "end" when r.State is "watching" or "controlling":
                            v.Remote = new RemoteControl(); break;
                        case "ask": return No(409, "Remote control is already asked for or running.");
                        case "cancel": return No(409, "There is no request of yours to cancel.");
                        case "allow" or "deny": return No(409, "There is no request to answer.");
                        case "end": return No(409, "Nobody is connected to this computer.");
                        default: return No(409, $"Unknown remote action '{b?.Action}'.");
                    }
                    return Ok(v.Remote);
                });
            });

            app.MapPost("api/agent/console", async (HttpRequest req) =>
            {
                var b = await Body<ConsoleBody>(req);
                return Session(req, v =>
                {
                    if (b?.Action == "stop") v.Console = new ConsoleLink();
                    else if (b?.Action != "start") return No(400, $"Unknown console action '{b?.Action}'.");
                    else if (string.IsNullOrWhiteSpace(b.PortName) || string.IsNullOrWhiteSpace(b.Host) || b.Port <= 0)
                        return No(400, "Starting the console needs port_name, host and port.");
                    else v.Console = new ConsoleLink
                    {
                        State = "sharing", PortName = b.PortName, Baud = b.Baud, Url = $"tcp://{b.Host}:{b.Port}"
                    };
                    return Ok(v.Console);
                });
            });

            app.MapPost("api/agent/screen", async (HttpRequest req) =>
            {
                var screen = await Body<JsonElement?>(req);
                return Session(req, v =>
                {
                    if (screen?.ValueKind != JsonValueKind.Object) return No(400, "That is not a screen report.");
                    v.Screen = screen; v.ScreenAt = Now();
                    return Ok(new { ok = true });
                });
            });

            app.MapPost("api/agent/disconnect", (HttpRequest req) => Session(req, v =>
            {
                v.Ended = true; v.Remote = new RemoteControl();
                return Ok(new { ok = true });
            }));

            app.MapGet("api/agent/chat", (HttpRequest req) => Session(req, v => Ok(Summary(v))));

            ChatSummary Summary(Visit v) => new()
            {
                Unread = v.Unread, LastSender = v.Chat.LastOrDefault().Sender,
                LastAt = v.Chat.LastOrDefault().At, Url = $"{Base()}/chat/{v.Tracking}"
            };

            // The chat page the agent opens. Viewing it counts as reading the messages.
            app.MapGet("chat/{tracking}", (string tracking) =>
            {
                lock (gate)
                {
                    var v = visits.Values.FirstOrDefault(x => string.Equals(x.Tracking, tracking, StringComparison.OrdinalIgnoreCase));
                    if (v is null) return Results.Text("No such chat.", statusCode: 404);
                    v.Unread = 0;
                    var items = v.Chat.Select(m =>
                        $"<li><b>{WebUtility.HtmlEncode(m.Sender)}</b> <small>{m.At}</small><br>{WebUtility.HtmlEncode(m.Text)}</li>");
                    return Results.Content(
                        $"<!doctype html><meta charset=utf-8><title>Chat {v.Tracking}</title><h1>Chat {v.Tracking}</h1>" +
                        (v.Chat.Count == 0 ? "<p>No messages yet.</p>" : $"<ul>{string.Concat(items)}</ul>"),
                        "text/html; charset=utf-8");
                }
            });

            // ---- team side (a tester acting as the support team) ---------------------------
            IResult ByCode(string code, bool mustBeLive, Func<Visit, IResult> act)
            {
                lock (gate)
                {
                    if (!visits.TryGetValue(code, out var v)) return No(404, "We do not recognise that code.");
                    return mustBeLive && v.Gone is { } why ? No(410, why) : act(v);
                }
            }

            app.MapGet("api/team/{code}", (string code) => ByCode(code, false, v => Ok(Status(v))));

            app.MapPost("api/team/{code}/remote", async (string code, HttpRequest req) =>
            {
                var b = await Body<RemoteBody>(req);
                return ByCode(code, true, v =>
                {
                    if (b?.Mode is not ("watch" or "control")) return No(400, "mode must be watch or control.");
                    if (v.Remote.State != "off") return No(409, $"A remote request or session is already open ({v.Remote.State}).");
                    v.Remote = new RemoteControl
                    {
                        State = "team_asked", Mode = b.Mode, Who = string.IsNullOrWhiteSpace(b.Who) ? Team : b.Who, Since = Now()
                    };
                    return Ok(v.Remote);
                });
            });

            app.MapPost("api/team/{code}/accept", async (string code, HttpRequest req) =>
            {
                var b = await Body<RemoteBody>(req);
                return ByCode(code, true, v =>
                {
                    if (v.Remote.State != "engineer_asked") return No(409, "There is no request from the person to accept.");
                    v.Remote = new RemoteControl
                    {
                        State = "controlling", Mode = "control", Who = string.IsNullOrWhiteSpace(b?.Who) ? Team : b.Who, Since = Now()
                    };
                    return Ok(v.Remote);
                });
            });

            app.MapPost("api/team/{code}/chat", async (string code, HttpRequest req) =>
            {
                var b = await Body<ChatBody>(req);
                return ByCode(code, true, v =>
                {
                    if (string.IsNullOrWhiteSpace(b?.Text)) return No(400, "The message is empty.");
                    v.Chat.Add((string.IsNullOrWhiteSpace(b.Sender) ? Team : b.Sender, b.Text, Now()));
                    v.Unread++;
                    return Ok(Summary(v));
                });
            });

            app.MapPost("api/team/{code}/end", (string code) => ByCode(code, false, v =>
            {
                v.Ended = true; v.Remote = new RemoteControl();
                return Ok(Status(v));
            }));

            app.MapPost("api/team/{code}/expire", (string code) => ByCode(code, false, v =>
            {
                v.ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
                return Ok(Status(v));
            }));

            object Status(Visit v) => new
            {
                v.Code, TrackingCode = v.Tracking, SessionToken = v.Token, MachineName = v.Machine,
                v.Ended, v.Expired, ExpiresAt = v.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                v.Heartbeat, v.HeartbeatAt, v.Heartbeats, v.Screen, v.ScreenAt, v.Console, v.Remote,
                Chat = new { v.Unread, Messages = v.Chat.Select(m => new { m.Sender, m.Text, m.At }) }
            };

            return app;
        }

        private static IResult Ok(object body) => Results.Json(body, Json);
        private static IResult No(int status, string error) => Results.Json(new { error }, Json, statusCode: status);
        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

        private static bool Try(Action a)
        {
            try { a(); return true; } catch (JsonException) { return false; }
        }

        /// <summary>The JSON body, or null when it is missing or not JSON of that shape.</summary>
        private static async Task<T?> Body<T>(HttpRequest req)
        {
            try { return await JsonSerializer.DeserializeAsync<T>(req.Body, Json); }
            catch (JsonException) { return default; }
        }
    }
}
