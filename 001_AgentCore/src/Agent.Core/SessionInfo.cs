using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>The session the cloud hands the agent after the session code is validated.</summary>
public sealed class SessionInfo
{
    /// <summary>
    /// The wire names come from these attributes, not from the property names. Changing an
    /// attribute breaks reading the cloud's reply.
    /// </summary>
    [JsonPropertyName("visit_id")] public int VisitId { get; set; }
    [JsonPropertyName("session_token")] public string SessionToken { get; set; } = "";
    [JsonPropertyName("tracking_code")] public string TrackingCode { get; set; } = "";
    [JsonPropertyName("visit_title")] public string VisitTitle { get; set; } = "";
    [JsonPropertyName("site_name")] public string SiteName { get; set; } = "";
    /// <summary>
    /// Kept as the raw string. Nothing here parses or checks the expiry.
    /// </summary>
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    /// <summary>
    /// The nested objects default to new instances, so a reply that omits them still gives non-null
    /// Tailscale and Chat with empty fields.
    /// </summary>
    [JsonPropertyName("tailscale")] public TailscaleInfo Tailscale { get; set; } = new();
    [JsonPropertyName("chat")] public ChatInfo Chat { get; set; } = new();
    /// <summary>
    /// Device this session may follow the visit onto. Null means no hand-off.
    /// </summary>
    [JsonPropertyName("expected_device")] public string? ExpectedDevice { get; set; }
}

public sealed class TailscaleInfo
{
    [JsonPropertyName("login_server")] public string LoginServer { get; set; } = "";
    [JsonPropertyName("auth_key")] public string AuthKey { get; set; } = "";
}

public sealed class ChatInfo
{
    [JsonPropertyName("ws_url")] public string WsUrl { get; set; } = "";
    [JsonPropertyName("engineer_token")] public string EngineerToken { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

/// <summary>
/// Whether someone is currently screen-sharing this machine, and for how long.
/// </summary>
public sealed class RemoteControl
{
    /// <summary>
    /// Defaults to "off". Who, Mode and Since are null unless set.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "off";
    [JsonPropertyName("who")] public string? Who { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("since")] public string? Since { get; set; }
}

/// <summary>The hardware console as the dashboard sees it.</summary>
public sealed class ConsoleLink
{
    /// <summary>
    /// Defaults to "off" with Baud 0 until a port is opened.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "off";
    [JsonPropertyName("port_name")] public string? PortName { get; set; }
    [JsonPropertyName("baud")] public int Baud { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

public sealed class ChatSummary
{
    [JsonPropertyName("unread")] public int Unread { get; set; }
    [JsonPropertyName("last_sender")] public string? LastSender { get; set; }
    [JsonPropertyName("last_at")] public string? LastAt { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

/// <summary>
/// A network adapter for the equipment report: its address and whether it
/// needs one.
/// </summary>
public sealed class EquipmentAdapter
{
    /// <summary>
    /// Init-only and without JSON names. It is built once per report and is not part of the wire
    /// payloads above.
    /// </summary>
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string? Address { get; init; }
    public int PrefixLength { get; init; }
    public string? Cidr { get; init; }
    public string? Gateway { get; init; }
    /// <summary>
    /// Kept apart from Address, so an adapter can have no address yet not need one.
    /// </summary>
    public bool NeedsAddress { get; init; }
    public bool IsInternet { get; init; }
}
