using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>The in-session heartbeat payload.</summary>
public sealed class Heartbeat
{
    [JsonPropertyName("machine_name")] public string MachineName { get; set; } = "";
    [JsonPropertyName("agent_version")] public string AgentVersion { get; set; } = "";
    /// <summary>
    /// Defaults to "connected", so a heartbeat built without a state still reports a live session.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "connected";
    /// <summary>
    /// Always an object by default, so the payload never carries a null internet block unless one
    /// is assigned.
    /// </summary>
    [JsonPropertyName("internet")] public InternetStatus Internet { get; set; } = new();
    /// <summary>Site CIDRs reachable on this machine now.</summary>
    [JsonPropertyName("sharing")] public List<string> Sharing { get; set; } = [];

    /// <summary>
    /// How many times the guard had to act this session.
    /// </summary>
    [JsonPropertyName("guard_events")] public int GuardEvents { get; set; }

    /// <summary>
    /// Null unless set, and System.Text.Json writes it as JSON null by default.
    /// </summary>
    [JsonPropertyName("lan_proxy")] public LanProxy? LanProxy { get; set; }
}

/// <summary>
/// What the LAN proxy is actually doing right now.
/// </summary>
public sealed class LanProxy
{
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("cidrs")] public List<string> Cidrs { get; set; } = [];
}

public sealed class InternetStatus
{
    /// <summary>
    /// Stays "unknown" until something sets it.
    /// </summary>
    [JsonPropertyName("quality")] public string Quality { get; set; } = "unknown";
    /// <summary>
    /// Whether the preferred internet connection is still where traffic goes.
    /// </summary>
    [JsonPropertyName("protected")] public bool Protected { get; set; }
    /// <summary>The adapter that should be carrying that connection.</summary>
    [JsonPropertyName("adapter")] public string? Adapter { get; set; }
}
