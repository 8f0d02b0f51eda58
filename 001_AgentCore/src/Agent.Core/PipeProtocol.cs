using System.IO.Pipes;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// The control pipe used to talk to the running agent.
/// </summary>
public static class PipeProtocol
{
    public const string PipeName = "priterix-field-agent";
}

/// <summary>One request to the agent. Command says which; the rest is what that command needs.</summary>
public sealed class PipeRequest
{
    public string Command { get; set; } = "";
    public string? Code { get; set; }
    public string? Action { get; set; }
    public string? Mode { get; set; }
    public string? PortName { get; set; }
    public int Baud { get; set; }
    public int InterfaceIndex { get; set; }
    public string? OurIp { get; set; }
    public int Prefix { get; set; } = 24;
    public string? DeviceIp { get; set; }
    public bool Flag { get; set; }
}

/// <summary>The agent's answer: Ok, or why not in words the windows can show.</summary>
public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public AgentState? State { get; set; }
    public List<EquipmentAdapter>? Adapters { get; set; }
}

/// <summary>
/// The dashboard's side of the pipe: one request, one answer, one JSON line each way.
/// Never throws: no agent, or no answer in time, comes back as Ok=false with a message
/// the dashboard can show in its status line.
/// </summary>
public static class PipeClient
{
    public static async Task<PipeResponse> SendAsync(PipeRequest request, int timeoutMs = 120_000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(Math.Min(timeoutMs, 5000), cts.Token); }
            catch (Exception) { return Failed("The Symebex Connect agent is not running."); }

            var writer = new StreamWriter(pipe) { AutoFlush = true };
            var reader = new StreamReader(pipe);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), cts.Token);
            var line = await reader.ReadLineAsync(cts.Token);
            return line is null
                ? Failed("The Symebex Connect agent closed the connection without answering.")
                : JsonSerializer.Deserialize<PipeResponse>(line) ?? Failed("The agent's answer could not be read.");
        }
        catch (OperationCanceledException) { return Failed("The Symebex Connect agent did not answer in time."); }
        catch (Exception ex) { return Failed("The Symebex Connect agent could not be reached: " + ex.Message); }
    }

    private static PipeResponse Failed(string message) => new() { Ok = false, Message = message };
}

/// <summary>
/// The agent's side of the pipe: serves one request after another until cancelled. A
/// refusal (an AgentException above all) goes back as Ok=false with its message.
/// </summary>
public sealed class PipeServer
{
    private readonly SessionManager _session;
    private readonly Action<string> _log;

    public PipeServer(SessionManager session, Action<string> log)
    {
        _session = session;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var pipe = Listen();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            // The next instance is listening before this one closes, so a client that comes
            // straight after is never turned away in between.
            var current = pipe;
            pipe = Listen();
            try
            {
                await using (current)
                {
                    var reader = new StreamReader(current);
                    var writer = new StreamWriter(current) { AutoFlush = true };
                    var line = await reader.ReadLineAsync(ct);
                    if (line is null) continue;
                    var response = await HandleAsync(JsonSerializer.Deserialize<PipeRequest>(line) ?? new PipeRequest(), ct);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(response).AsMemory(), ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log($"pipe: {ex.Message}"); }
        }
        await pipe.DisposeAsync();
    }

    private static NamedPipeServerStream Listen() =>
        new(PipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task<PipeResponse> HandleAsync(PipeRequest r, CancellationToken ct)
    {
        try
        {
            switch (r.Command)
            {
                case "status":
                    return Answer(await _session.StateAsync(ct));
                case "start":
                    return Answer(await _session.StartAsync(r.Code ?? "", ct));
                case "stop":
                    await _session.StopAsync(ct);
                    return Answer(await _session.StateAsync(ct));
                case "adapters":
                    var adapters = NetworkInspector.EquipmentAdapters();
                    if (NetworkInspector.InternetAdapter() is { } internet) adapters.Add(internet);
                    return new PipeResponse { Ok = true, Adapters = adapters };
                case "setaddress":
                    return Answer(await _session.SetEquipmentAddressAsync(r.InterfaceIndex, r.OurIp ?? "", r.Prefix, r.DeviceIp, ct));
                case "shareinternet":
                    return Answer(await _session.SetShareInternetAsync(r.Flag, ct));
                case "remote":
                    return Answer(await _session.RemoteAsync(r.Action ?? "", r.Mode, ct));
                case "console":
                    return Answer(await _session.ConsoleAsync(r.Action ?? "", r.PortName, r.Baud, ct));
                case "check":
                    return Answer(await _session.CheckAsync(ct));
                default:
                    return new PipeResponse { Ok = false, Message = $"Unknown command '{r.Command}'." };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log($"pipe: {r.Command} refused - {ex.Message}");
            return new PipeResponse { Ok = false, Message = ex.Message };
        }
    }

    private static PipeResponse Answer(AgentState state) => new() { Ok = true, State = state };
}
