using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agent.Core;

namespace Agent.Ui;

/// <summary>
/// Owns the lifetime of the agent's background work - the session loop, the
/// control pipe, and recovery of any rejoin that a previous run left pending.
///
/// The WPF shell could simply call into SessionManager from its button handlers,
/// but then closing the window would tear the session down with it. Putting that
/// lifetime here means nothing in the UI owns anything the agent needs.
/// </summary>
public static class AgentHost
{
    private static SessionManager? _session;
    private static CancellationTokenSource? _cts;

    public static string LogPath => Path.Combine(AgentSettings.Directory, "agent.log");

    public static async Task StartAsync()
    {
        // A second call while a session exists returns at once, so only one session and one pipe
        // server ever run.
        if (_session != null) return;

        _cts = new CancellationTokenSource();
        _session = new SessionManager(Log);

        // A failed recovery is only logged, so the pipe server still starts and the agent stays
        // reachable.
        try { await _session.RecoverAsync(_cts.Token); }
        catch (Exception e) { Log("recovery failed: " + e.Message); }

        var pipe = new PipeServer(_session, Log);
        // Not awaited. StartAsync returns while the pipe keeps serving until StopAsync cancels
        // _cts.
        _ = pipe.RunAsync(_cts.Token);

        Log("agent started");
    }

    public static async Task StopAsync()
    {
        if (_session == null) return;

        // Stops the session before cancelling the token, and with no token, so the pipe stays up
        // and shutdown is not cut short.
        try { await _session.StopAsync(CancellationToken.None); }
        catch (Exception e) { Log("shutdown failed: " + e.Message); }

        _cts?.Cancel();
        // Clearing this lets a later StartAsync build a fresh session.
        _session = null;
        Log("agent stopped");
    }

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(AgentSettings.Directory);
            // One line per message, prefixed with local time, e.g. "2024-01-31 09:05:00  agent
            // started".
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}" + Environment.NewLine);
        }
        catch { /* logging must never throw into the code that called it */ }
    }
}
