using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// The Symebex server: redeems a session code, then carries the heartbeat, chat, remote
/// control, console and screen reports for that session. A refusal comes back as an
/// AgentException carrying the server's own words.
/// </summary>
public sealed class SymebexClient
{
    /// <summary>The product's own server, used unless the "server-url" setting names another.</summary>
    public const string DefaultServer = "https://connect.symebex.com";

    public static string AgentVersion =>
        typeof(SymebexClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly HttpClient _http;

    public SymebexClient()
    {
        var server = AgentSettings.Read("server-url") ?? DefaultServer;
        _http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SymebexConnect/" + AgentVersion);
    }

    public async Task<SessionInfo> RedeemAsync(string code, string machineName, CancellationToken ct = default)
        => await PostAsync<SessionInfo>(null, "api/agent/redeem",
               new { code, machine_name = machineName }, ct)
           ?? throw new AgentException("The server sent no session.");

    public Task<ChatSummary?> ChatAsync(string token, CancellationToken ct = default)
        => SendAsync<ChatSummary>(token, HttpMethod.Get, "api/agent/chat", null, ct);

    /// <summary>Reports this machine; the answer is the remote-control state the server holds.</summary>
    public Task<RemoteControl?> HeartbeatAsync(string token, Heartbeat beat, CancellationToken ct = default)
        => PostAsync<RemoteControl>(token, "api/agent/heartbeat", beat, ct);

    public Task<RemoteControl?> RemoteAsync(string token, string action, string? mode, CancellationToken ct = default)
        => PostAsync<RemoteControl>(token, "api/agent/remote", new { action, mode }, ct);

    public Task<ConsoleLink?> ConsoleAsync(string token, string action, string? portName, int baud,
                                           string? host, int port, CancellationToken ct = default)
        => PostAsync<ConsoleLink>(token, "api/agent/console",
               new { action, port_name = portName, baud, host, port }, ct);

    /// <summary>The screen port this computer offers, or why it offers none.</summary>
    public Task ScreenAsync(string token, string? host, int port, string? password, string? error,
                            CancellationToken ct = default)
        => PostAsync<JsonElement>(token, "api/agent/screen", new { host, port, password, error }, ct);

    public Task DisconnectAsync(string token, CancellationToken ct = default)
        => PostAsync<JsonElement>(token, "api/agent/disconnect", new { }, ct);

    private Task<T?> PostAsync<T>(string? token, string path, object body, CancellationToken ct)
        => SendAsync<T>(token, HttpMethod.Post, path, JsonContent.Create(body, body.GetType()), ct);

    private async Task<T?> SendAsync<T>(string? token, HttpMethod method, string path,
                                        HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        // The client's own time-out is a fault of the moment, not the caller cancelling.
        try { response = await _http.SendAsync(request, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new AgentException("The Symebex server did not answer in time."); }
        using var _ = response;
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new AgentException(ErrorText(text) ?? $"The Symebex server answered {(int)response.StatusCode}.");
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text);
    }

    /// <summary>The server's own words from a refusal: {"error": "..."}.</summary>
    private static string? ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (Exception) { return null; }
    }
}
