namespace Agent.Core;

/// <summary>
/// What the agent reports to the dashboard: the session, what is shared, the remote,
/// console and chat cards, and the connections they run on.
/// </summary>
public sealed class AgentState
{
    public bool Connected { get; set; }
    public string? SessionCode { get; set; }
    /// <summary>Why the last session ended, when the server ended or expired it.</summary>
    public string? EndedNotice { get; set; }
    public string? TrackingCode { get; set; }
    public string? VisitTitle { get; set; }
    public string? SiteName { get; set; }
    public string? TailnetIp { get; set; }
    public string? ExpiresAt { get; set; }

    /// <summary>The networks (CIDR) shared with the support team.</summary>
    public List<string> Sharing { get; set; } = [];
    public bool SharingInternet { get; set; }
    public RemoteControl Remote { get; set; } = new();
    public bool ScreenReady { get; set; }

    public string ConsoleState { get; set; } = "off";
    public string? ConsolePort { get; set; }
    public int ConsoleBaud { get; set; }
    public List<SerialPortInfo> ConsolePorts { get; set; } = [];

    public string? ChatUrl { get; set; }
    public int ChatUnread { get; set; }
    public string? ChatLastSender { get; set; }
    public string? ChatLastAt { get; set; }

    public string? EquipmentIp { get; set; }
    /// <summary>Null until the equipment has been probed.</summary>
    public bool? EquipmentReachable { get; set; }
    public string? EquipmentDetail { get; set; }
    public string? OurIp { get; set; }
    public bool AwaitingAddress { get; set; }

    public string? InternetAdapter { get; set; }
    public int GuardEvents { get; set; }
    public string? GuardMessage { get; set; }
    public string? GuardAt { get; set; }
    public string? InternetCard { get; set; }
    public string? WifiSsid { get; set; }

    public string? EquipmentAdapter { get; set; }
    public string? EquipmentCard { get; set; }
    public string? EquipmentCardIp { get; set; }
    public string? EquipmentCidr { get; set; }
    public string? EquipmentGateway { get; set; }

    public int Heartbeats { get; set; }
    public string? LastError { get; set; }
}

/// <summary>A serial port the console can share.</summary>
public sealed class SerialPortInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
