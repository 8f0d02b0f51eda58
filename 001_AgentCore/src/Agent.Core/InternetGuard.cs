using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Agent.Core;

/// <summary>
/// Keeps the machine's own internet riding on the connection it was using
/// before the support session existed.
///
/// The fix is the same one you would make by hand in Advanced TCP/IPv4
/// settings, applied automatically and put back when the session ends:
/// pin the adapter the person was on just below the best metric of the
/// other gateway interfaces.
/// </summary>
public sealed class InternetGuard
{
    public string? LastMessage { get; private set; }
    public DateTime? LastAt { get; private set; }
    public int Events { get; private set; }

    /// <summary>The adapter the session must not disturb.</summary>
    public static string? PreferredName()
    {
        var preferred = AgentSettings.Read(AgentSettings.PreferredInternet)
            ?? AgentSettings.Read(AgentSettings.AutoInternet);
        if (preferred is null) return null;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            if (string.Equals(nic.Name, preferred, StringComparison.OrdinalIgnoreCase)
                && nic.OperationalStatus == OperationalStatus.Up)
                return nic.Name;

        return null;
    }

    public InternetGuard(Action<string>? log = null) => _log = log ?? (_ => { });
    private readonly Action<string> _log;

    /// <summary>
    /// Pin the preferred adapter's route metric below the best of the other
    /// gateway interfaces that tie or beat it. Does nothing while the preferred
    /// adapter already wins.
    /// </summary>
    public Result Enforce()
    {
        var name = PreferredName();
        if (name is null) return new Result();

        var rows = Interfaces();
        if (!rows.TryGetValue(name, out var mine)) return new Result();

        var gateways = NetworkInspector.DefaultRouteInterfaces();
        var competitors = rows.Values
            .Where(r => r.Index != mine.Index && gateways.Contains(r.Index) && r.Metric <= mine.Metric)
            .ToList();
        if (competitors.Count == 0) return new Result();

        var best = competitors.Min(r => r.Metric);
        var target = Math.Max(1, best - 1);
        // A competitor already at the lowest metric cannot be beaten, only tied.
        if (target >= best)
            return new Result { Acted = false, Message = $"could not raise the priority of {name}" };

        // Remember the original value so Restore can put the real
        // per-interface value back. index:metric, one line.
        if (AgentSettings.Read(OriginalMetricSetting) == null)
            AgentSettings.Write(OriginalMetricSetting, $"{mine.Index}:{mine.Metric}");

        if (!SetMetric(mine.Index, target))
            return new Result { Acted = false, Message = $"could not raise the priority of {name}" };

        Events++;
        LastAt = DateTime.UtcNow;
        LastMessage = $"Guard kept your internet on {name}";
        _log($"guard: {string.Join(", ", competitors.Select(r => r.Name))} " +
             $"tried to take the default route; {name} pinned at metric {target}");
        return new Result { Acted = true, Message = LastMessage };
    }

    /// <summary>
    /// Session ended: put the remembered metric back and forget it, so the next
    /// session pins from the adapter's own state again rather than from a stale
    /// value left behind by a previous one.
    /// </summary>
    public void Restore()
    {
        var saved = AgentSettings.Read(OriginalMetricSetting);
        if (saved is null) return;

        var parts = saved.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], out var index) && int.TryParse(parts[1], out var metric))
        {
            // Not put back: the original stays remembered for the next restore.
            if (!SetMetric(index, metric)) return;
            _log("guard: interface metric put back");
        }
        AgentSettings.Write(OriginalMetricSetting, "");
    }

    private const string OriginalMetricSetting = "guard-original-metric";

    private static Dictionary<string, Row> Interfaces()
    {
        var map = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Netsh("interface ipv4 show interfaces")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5
                || !int.TryParse(parts[0], out var idx)
                || !int.TryParse(parts[1], out var metric)) continue;
            var name = string.Join(' ', parts.Skip(4));
            map[name] = new Row(idx, metric, name);
        }
        return map;
    }

    private static bool SetMetric(int index, int metric)
    {
        var output = Netsh($"interface ipv4 set interface {index} metric={metric}", out var ok);
        return output is not null && ok;
    }

    private static string Netsh(string args) => Netsh(args, out _) ?? "";

    internal static string? Netsh(string args, out bool ok)
    {
        ok = false;
        try
        {
            var psi = new ProcessStartInfo("netsh", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(6000);
            ok = proc.ExitCode == 0;
            return output;
        }
        catch { return null; }
    }

    private sealed record Row(int Index, int Metric, string Name);
    public sealed class Result
    {
        public bool Acted { get; init; }
        public string? Message { get; init; }
    }
}
