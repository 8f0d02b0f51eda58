using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Agent.Core;

/// <summary>
/// Runs one guided session on the agent: join -> share the equipment networks ->
/// heartbeat -> on end (or on error), put everything back.
///
/// Every change it makes is recorded and undone:
///   - joining Tailscale            -> Logout
///   - advertising subnets          -> routes cleared
///   - setting an equipment address -> original settings restored
/// A crash leaves the pending restore on disk; the agent recovers it cold on the next
/// start (RestoreLeftoversAsync).
/// </summary>
public sealed class SessionManager : IAsyncDisposable
{
    private readonly SymebexClient _symebex;
    private readonly InternetGuard _guard;
    private readonly VncController _vnc;
    private readonly SerialController _serial;
    private readonly SocksProxy _socks;
    private readonly Action<string> _log;

    private SessionInfo? _session;
    private string? _code;
    private bool _endedRemotely;
    private string? _endedNotice;
    private string? _endedReason;
    private PendingRestore? _restore;
    private CancellationTokenSource? _beat;
    private int _heartbeats;
    private string? _lastError;
    private List<string> _sharing = [];
    private string? _equipmentIp;
    private string? _ourIp;
    private NetworkInspector.Reachability? _reach;
    private ChatSummary? _chat;
    private string? _vncPassword;
    private string? _vncMode;
    private RemoteControl _remote = new();

    private readonly TailscaleController _tailscale = new();
    private readonly AddressManager _addresses = new();

    // The heartbeat and the operator's requests both change the shared networks, the
    // restore record and the session: one at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        return new Releaser(_gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    public SessionManager(Action<string>? log = null, SymebexClient? symebex = null)
    {
        _log = log ?? (_ => { });
        _guard = new InternetGuard(_log);
        _vnc = new VncController(_log);
        // Close any screen port an earlier run left open before it crashed.
        _vnc.EnsureClosed();
        _serial = new SerialController(_log);
        _socks = new SocksProxy(_log);
        _symebex = symebex ?? new SymebexClient();
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public bool Connected => _session is not null;

    /// <summary>
    /// Cleans up anything a previous (possibly crashed) run left behind. Run first thing on
    /// startup, before anything reads the network.
    /// Order matters: undo an address change a crashed session left, then resume a
    /// session that may still be live on the server.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct = default)
    {
        var restored = await _addresses.RestoreLeftoversAsync(ct);
        if (restored is not null)
            _log($"undid a network setting left by a previous session on {restored.InterfaceName}");
        await TryResumeAsync(ct);
    }

    // The code is kept so a session that was running when the machine rebooted can pick up
    // where it left off.
    private async Task TryResumeAsync(CancellationToken ct)
    {
        if (_session is not null) return;
        var saved = AgentSettings.ReadFlag("keep-session", true) ? AgentSettings.ReadSecret(AgentSettings.SessionCode) : null;
        if (string.IsNullOrWhiteSpace(saved)) return;

        // A single failed attempt proves nothing: the server may still be starting when the
        // agent launches.
        for (var attempt = 1; attempt <= 3 && !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                _log("resuming the saved session after a restart");
                await StartAsync(saved, ct);
                _log("resumed");
                return;
            }
            catch (AgentException ex) when (IsCodeFinished(ex.Message))
            {
                // An ended or expired session will never resume. Stop offering the old code.
                _log($"the saved session is no longer valid ({ex.Message}) - clearing it");
                AgentSettings.ClearSecret(AgentSettings.SessionCode);
                _code = null;
                return;
            }
            catch (Exception ex)
            {
                _log($"resume attempt {attempt} failed: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { return; }
            }
        }
        _log("could not resume the saved session yet - it is kept for the next start");
    }

    /// <summary>
    /// The run is over: it was ended, it expired, or the code was already used. Retrying
    /// those just loops forever, so they mean "give the code up".
    /// </summary>
    private static bool IsCodeFinished(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var m = message.ToLowerInvariant();
        return m.Contains("already been used") || m.Contains("cancelled") ||
               m.Contains("expired") || m.Contains("do not recognise") ||
               m.Contains("no longer exists") || m.Contains("no longer valid") ||
               m.Contains("has ended") || m.Contains("enter a new code");
    }

    public async Task<AgentState> StartAsync(string code, CancellationToken ct = default)
    {
        if (_session is not null) throw new AgentException("A session is already running.");
        // A fresh code starts clean: no stale "session ended" banner.
        _endedNotice = null;
        _endedRemotely = false;

        _session = await _symebex.RedeemAsync(code, Environment.MachineName, ct);
        try
        {
            _log($"redeemed: {_session.VisitTitle} @ {_session.SiteName}");

            CaptureInternetUplink();

            // Share every network that already has an address from the moment the session joins.
            _sharing = await DecideSharingAsync(ct);
            var (ok, output) = await _tailscale.UpAsync(
                _session.Tailscale.LoginServer, _session.Tailscale.AuthKey, _sharing, ct);

            if (!ok)
                throw new AgentException($"Could not join the support network. {output}");

            // Check the name the mesh actually registered: route approval looks this machine up
            // by its Windows name.
            var registered = await _tailscale.RegisteredHostNameAsync(ct);
            if (registered is not null && !string.Equals(registered, Environment.MachineName,
                                                         StringComparison.OrdinalIgnoreCase))
            {
                _log($"WARNING: reported {Environment.MachineName} but registered as {registered} - route approval will not find this machine");
            }

            // Fetch the chat address from the server once, so the operator can reach it even
            // before the support team sends any.
            try { _chat = await _symebex.ChatAsync(_session.SessionToken, ct); }
            catch (Exception) { }

            _code = code;
            // The code is what resumes a session after a restart, so it is kept as a secret.
            AgentSettings.WriteSecret(AgentSettings.SessionCode, code);

            // Start the site's internet proxy only after Tailscale is confirmed up. It listens
            // on this computer's tailnet IP.
            try
            {
                var tailnetIp = (await _tailscale.AddressesAsync(ct)).FirstOrDefault();
                if (tailnetIp is not null)
                {
                    _socks.SetAllowed(_sharing);
                    await _socks.StartAsync(tailnetIp);
                }
            }
            catch (Exception ex) { _log($"site proxy did not start: {ex.Message}"); }
        }
        // Anything else that fails after the redeem leaves nothing running either, so the
        // code can be tried again.
        catch (Exception)
        {
            await RollbackAsync(CancellationToken.None);
            _session = null;
            throw;
        }

        StartHeartbeat();
        return await StateAsync(ct);
    }

    /// <summary>
    /// The networks that will be shared from the moment the session joins: every equipment
    /// adapter that already has an address, plus the internet connection's network if the
    /// operator turned that on.
    /// </summary>
    private async Task<List<string>> DecideSharingAsync(CancellationToken ct)
    {
        // Uses solid equipment addresses only. The internet port is never shared by default.
        await Task.CompletedTask;
        var equipment = NetworkInspector.EquipmentAdapters();
        var sharing = SharesNow();

        if (sharing.Count > 0)
        {
            _log($"sharing {string.Join(", ", sharing)}");
            return sharing;
        }

        if (equipment.Any(e => e.NeedsAddress))
            _log("a cable is connected but the equipment gave out no address - waiting for one to be set");
        else
            _log("no equipment connection yet");

        return [];
    }

    /// <summary>
    /// Networks the equipment adapters reach RIGHT NOW - the live truth, not the plan.
    ///
    /// An adapter counts whether it came up on its own or because the operator set an
    /// address on it; only one that has an address and a network counts.
    /// </summary>
    private static List<string> LiveSharing(IEnumerable<EquipmentAdapter> eq) =>
        eq.Where(a => !a.NeedsAddress && a.Cidr is not null).Select(a => a.Cidr!).ToList();

    private static List<string> SharesNow()
    {
        var sharing = LiveSharing(NetworkInspector.EquipmentAdapters());
        // The internet connection's network is shared only when the operator turned that on.
        if (AgentSettings.ReadFlag(AgentSettings.ShareInternet, false))
        {
            var net = NetworkInspector.InternetAdapter();
            if (net?.Cidr is not null && !sharing.Contains(net.Cidr)) sharing.Add(net.Cidr);
        }
        return sharing;
    }

    /// <summary>
    /// Sets an address on an equipment connection, shares its network and, when the
    /// equipment's own address is given, checks that it answers from there.
    /// </summary>
    public async Task<AgentState> SetEquipmentAddressAsync(int interfaceIndex, string ourIpWanted,
                                                           int prefixLength = 24, string? deviceIp = null,
                                                           CancellationToken ct = default)
    {
        using var gate = await EnterAsync(ct);
        if (_session is null) throw new AgentException("No session is running.");

        var adapter = NetworkInspector.EquipmentAdapters().FirstOrDefault(a => a.Index == interfaceIndex)
                      ?? throw new AgentException("That connection is no longer available.");

        var (ourIp, cidr) = await _addresses.AssignAsync(adapter.Index, adapter.Name, ourIpWanted, prefixLength, ct);
        // The change is recorded on disk, so it can be put back even after a crash.
        _restore = await _addresses.LoadPendingAsync(ct);
        _ourIp = ourIp;
        _log($"this PC is now {ourIp}/{prefixLength}, sharing {cidr}");

        _socks.SetAllowed([cidr]);

        var (ok, output) = await _tailscale.SetRoutesAsync([cidr], ct);
        if (ok) _sharing = [cidr];
        else
            _log($"could not advertise {cidr}: {output}");

        if (!string.IsNullOrWhiteSpace(deviceIp))
        {
            _equipmentIp = deviceIp;
            _reach = await NetworkInspector.ProbeAsync(deviceIp, ct, 5);
            _log(_reach.Reachable
                ? $"{deviceIp} {_reach.Detail}"
                : $"cannot reach {deviceIp} from {ourIp} - {_reach.Detail}");
        }
        else
        {
            _equipmentIp = null;
            _reach = null;
        }

        return await StateAsync(ct);
    }

    /// <summary>
    /// Records whether the support team may reach the network on this computer's internet
    /// connection. Takes effect immediately; a session must be running.
    /// </summary>
    public async Task<AgentState> SetShareInternetAsync(bool on, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");

        if (on)
        {
            var net = NetworkInspector.InternetAdapter();
            if (net?.Cidr is null)
                throw new AgentException("There is no network with an address to share on that connection.");

            // Only the network on that connection is shared, never the internet itself.
            _log($"sharing {net.Cidr} so the team can reach that network (internet not shared)");
        }
        else
        {
            _log("no longer sharing the network on the internet connection");
        }

        AgentSettings.WriteFlag(AgentSettings.ShareInternet, on);
        await ReconcileSharingAsync(ct);
        return await StateAsync(ct);
    }

    /// <summary>
    /// Passes the operator's answer to a remote-control request to the server, then opens
    /// or closes the screen port to match.
    /// </summary>
    public async Task<AgentState> RemoteAsync(string action, string? mode = null, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");
        var remote = await _symebex.RemoteAsync(_session.SessionToken, action, mode, ct);
        if (remote is not null) _remote = remote;
        ApplyRemoteAccess();
        _log($"remote control: {_remote.State}" + (_remote.Who is null ? "" : $" ({_remote.Who})"));
        return await StateAsync(ct);
    }

    /// <summary>
    /// Opens the COM port the operator chose and tells the server to publish it on the
    /// session's address. "stop" closes it again.
    /// </summary>
    public async Task<AgentState> ConsoleAsync(string action, string? portName,
                                               int baud, CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");

        if (action == "stop")
        {
            // Own the port before telling the server, so the console is never left open if
            // the server cannot be reached.
            await _serial.StopAsync();
            try {
                await _symebex.ConsoleAsync(_session.SessionToken, "stop", null, 9600,
                                           null, 0, ct);
            } catch (Exception ex) { _log($"could not release the console link: {ex.Message}"); }
            return await StateAsync(ct);
        }

        if (string.IsNullOrWhiteSpace(portName))
            throw new AgentException("No port chosen.");

        // Open the port first: a port already in use by another program, or an unplugged
        // adapter, is caught here before the server is told anything.
        await _serial.StartAsync(portName, baud, ct);

        try {
            var tailnetIp = (await _tailscale.AddressesAsync(ct)).FirstOrDefault();
            await _symebex.ConsoleAsync(_session.SessionToken, "start", portName, baud,
                                       tailnetIp, SerialController.Port, ct);
        } catch {
            await _serial.StopAsync();
            throw;
        }
        return await StateAsync(ct);
    }

    /// <summary>"Check again": re-probes the equipment and brings the shared networks in step now.</summary>
    public async Task<AgentState> CheckAsync(CancellationToken ct = default)
    {
        if (_session is null) throw new AgentException("No session is running.");
        await ReconcileSharingAsync(ct);
        return await StateAsync(ct);
    }

    public async Task<AgentState> StateAsync(CancellationToken ct = default)
    {
        var addresses = _session is null ? new List<string>() : await _tailscale.AddressesAsync(ct);
        var adapters = NetworkInspector.EquipmentAdapters();
        var live = LiveSharing(adapters);
        var sharing = SharesNow();
        var internetAd = NetworkInspector.InternetAdapter();
        var internetName = InternetAdapterName();

        // The equipment connection shown: the first with a live network, else the first at all.
        var first = adapters.FirstOrDefault(a => !a.NeedsAddress && a.Cidr is not null) ?? adapters.FirstOrDefault();

        return new AgentState
        {
            Connected = _session is not null,
            SessionCode = _session is null ? null : _code,
            EndedNotice = _session is null ? _endedNotice : null,
            TrackingCode = _session?.TrackingCode,
            VisitTitle = _session?.VisitTitle,
            SiteName = _session?.SiteName,
            TailnetIp = addresses.FirstOrDefault(),
            ExpiresAt = _session?.ExpiresAt,

            Sharing = sharing,
            SharingInternet = internetAd?.Cidr is not null && sharing.Contains(internetAd.Cidr),
            Remote = _remote,
            // Whether this computer can answer a remote session at all.
            ScreenReady = VncController.Installed,
            ConsoleState = _serial.Sharing ? "sharing" : "off",
            ConsolePort = _serial.PortName,
            ConsoleBaud = _serial.Baud,
            ConsolePorts = SerialController.Available(),
            ChatUrl = _chat?.Url ?? _session?.Chat.Url,
            ChatUnread = _chat?.Unread ?? 0,
            ChatLastSender = _chat?.LastSender,
            ChatLastAt = _chat?.LastAt,
            EquipmentIp = _equipmentIp,
            // null until the first probe, then whether the equipment is still answering.
            EquipmentReachable = _equipmentIp is null ? null : _reach?.Reachable,
            EquipmentDetail = _reach?.Detail,
            // The address set on this computer, not one read back: that is what was requested.
            OurIp = _ourIp,
            // No equipment network is live yet, but a cable is in without an address.
            AwaitingAddress = live.Count == 0 && adapters.Any(a => a.NeedsAddress),
            InternetAdapter = internetName,
            GuardEvents = _guard.Events,
            GuardMessage = _guard.LastMessage,
            GuardAt = _guard.LastAt?.ToString("o"),

            InternetCard = NetworkInspector.AdapterDescription(internetName),
            WifiSsid = NetworkInspector.WifiSsid(),

            EquipmentAdapter = first?.Name,
            EquipmentCard = first?.Description,
            EquipmentCardIp = first?.Address,
            EquipmentCidr = first?.Cidr,
            EquipmentGateway = first?.Gateway,

            Heartbeats = _heartbeats,
            LastError = _lastError
        };
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        using var gate = await EnterAsync(ct);
        _chat = null;
        _remote = new RemoteControl();
        _beat?.Cancel();

        if (_session is not null)
        {
            try { await _symebex.DisconnectAsync(_session.SessionToken, ct); }
            catch (Exception ex) { _log($"disconnect: {ex.Message}"); }
        }

        await RollbackAsync(ct);
        ForgetSession();
        _log("disconnected");
    }

    /// <summary>The session is over, whoever ended it: forget it and what belonged to it.</summary>
    private void ForgetSession()
    {
        _session = null;
        _code = null;
        AgentSettings.ClearSecret(AgentSettings.SessionCode);
        // The auto-detected internet adapter is per-site: drop it so the next site's picks
        // its own instead of pointing at a name that does not exist there.
        AgentSettings.Write(AgentSettings.AutoInternet, "");
        // Sharing the site network follows the session, not the person at this laptop.
        AgentSettings.WriteFlag(AgentSettings.ShareInternet, false);
        _remote = new RemoteControl();
        _sharing = [];
        _heartbeats = 0;
    }

    private async Task RollbackAsync(CancellationToken ct)
    {
        try { await _tailscale.SetRoutesAsync([], ct); } catch { /* best effort */ }
        try { await _tailscale.DownAsync(ct); } catch { /* best effort */ }
        try { await _tailscale.LogoutAsync(ct); } catch { /* best effort */ }

        // The site's internet proxy stops offering traffic the moment the session ends.
        await _socks.StopAsync();
        // The console must not outlive the session, or a machine left connected would
        // keep a COM port open with nobody attached.
        await _serial.StopAsync();
        // The screen port closes with the session: a forgotten password must not keep
        // working until the next reboot.
        _vnc.Revoke();
        _vncPassword = null;
        _guard.Restore();

        if (_restore is not null)
        {
            // Not put back: the record stays on disk, so the next start tries again.
            if (!await _addresses.RestoreAsync(_restore, ct))
            {
                _log($"could not put back the network settings on {_restore.InterfaceName}");
                return;
            }
            _log($"network settings on {_restore.InterfaceName} put back");
            _restore = null;
        }
        await _addresses.ClearPendingAsync();
    }

    /// <summary>
    /// Keeps the advertised networks in step with what the equipment is doing right now,
    /// and re-probes the equipment address while anything is shared. When nothing is shared
    /// any more, the address this session set is put back.
    /// </summary>
    private async Task ReconcileSharingAsync(CancellationToken ct)
    {
        using var gate = await EnterAsync(ct);
        var live = SharesNow();

        if (_equipmentIp is not null && live.Count > 0)
        {
            var now = await NetworkInspector.ProbeAsync(_equipmentIp, ct, 1);
            if (_reach is null || now.Reachable != _reach.Reachable)
                _log(now.Reachable ? $"{_equipmentIp} is answering now" : $"{_equipmentIp} stopped answering");
            _reach = now;
        }

        var changed = live.Count != _sharing.Count || live.Except(_sharing).Any();
        if (!changed) return;

        var gone = _sharing.Except(live).ToList();
        var arrived = live.Except(_sharing).ToList();

        _socks.SetAllowed(live);   // only what is shared now may be proxied

        var (ok, output) = await _tailscale.SetRoutesAsync(live, ct);
        if (!ok)
        {
            // Logged, but never fatal: the addresses are live either way. The list stays as
            // Tailscale has it, so the next pass tries again.
            _log($"could not update advertised routes: {output}");
            return;
        }
        _sharing = live;

        if (gone.Count > 0)
            _log($"stopped sharing {string.Join(", ", gone)} - the connection went away");
        if (arrived.Count > 0)
            _log($"now sharing {string.Join(", ", arrived)}");

        // Nothing shared any more - put the cable back to DHCP, but only once Tailscale
        // really accepted the new routes.
        if (_sharing.Count == 0 && _restore is not null)
        {
            if (await _addresses.RestoreAsync(_restore, ct))
            {
                _log($"put {_restore.InterfaceName} back on DHCP");
                _restore = null;
            }
        }

        if (_sharing.Count == 0) { _equipmentIp = null; _ourIp = null; _reach = null; }
    }

    private void StartHeartbeat()
    {
        _beat?.Dispose();
        _beat = new CancellationTokenSource();
        var token = _beat.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested && _session is not null)
            {
                try
                {
                    _guard.Enforce();
                    await ReconcileSharingAsync(token);

                    // Refresh the chat address every beat - the server can rotate it, and
                    // this keeps the tray launcher and dashboard pointing at the live one.
                    try { var fresh = await _symebex.ChatAsync(_session!.SessionToken, token); _chat = fresh ?? _chat; }
                    catch (Exception) { }

                    var remote = await _symebex.HeartbeatAsync(_session!.SessionToken, new Heartbeat
                    {
                        MachineName = Environment.MachineName,
                        AgentVersion = SymebexClient.AgentVersion,
                        Internet = new InternetStatus
                        {
                            Adapter = InternetAdapterName(),
                            Quality = "unknown",
                            Protected = false
                        },
                        Sharing = _sharing,
                        // Where the site network can be reached. Null when no proxy is running:
                        // a stale address on the dashboard would be worse than none.
                        LanProxy = _socks.Running && _socks.Host is not null
                            ? new LanProxy { Host = _socks.Host, Port = SocksProxy.Port, Cidrs = _sharing }
                            : null
                    }, token);

                    if (remote is not null)
                    {
                        var wasAsking = _remote.State == "team_asked";
                        _remote = remote;
                        // First moment a request exists: get the operator's attention rather
                        // than rely on them noticing the tray.
                        if (_remote.State == "team_asked" && !wasAsking) WakeDashboard();
                        ApplyRemoteAccess();
                    }
                    _heartbeats++;
                    _lastError = null;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // The server ended or expired this session. Stop beating, put the
                    // computer back and say so - same outcome as the operator pressing
                    // Disconnect.
                    if (IsCodeFinished(ex.Message))
                    {
                        _endedRemotely = true;
                        _endedReason = ex.Message;
                        break;
                    }
                    _lastError = ex.Message;
                }

                try { await Task.Delay(TimeSpan.FromSeconds(15), token); }
                catch (OperationCanceledException) { break; }
            }

            // The server ended or expired this session. Actually put the computer back -
            // just forgetting the session while the network changes stay would leave the
            // operator's machine in a half-restored state.
            using var gate = await EnterAsync(CancellationToken.None);
            if (_endedRemotely && _session is not null)
            {
                // Report the real reason: an expiry is not the team choosing to stop.
                var expired = _endedReason?.ToLowerInvariant().Contains("expired") ?? false;
                _log(expired ? "this session expired - putting the computer back"
                             : "the support team ended this session - putting the computer back");
                _endedNotice = expired
                    ? "This session reached its time limit."
                    : "The support team ended this session.";
                _endedReason = null;
                _lastError = null;
                try { await RollbackAsync(CancellationToken.None); }
                catch (Exception ex) { _log($"rollback after remote end: {ex.Message}"); }
                ForgetSession();
                _endedRemotely = false;
                WakeDashboard();
            }
        }, token);
    }

    /// <summary>
    /// Reconciles the screen port with the current remote-control state.
    ///
    /// Watching or controlling opens the port in the requested mode; any other state
    /// closes it again.
    /// </summary>
    private void ApplyRemoteAccess()
    {
        var asked = _remote.State is "watching" or "controlling";
        var mode = _remote.Mode ?? "control";
        // A change of mode (watching -> controlling) opens the port again in the new mode.
        if (asked && (_vncPassword is null || mode != _vncMode))
        {
            _vncMode = mode;
            _vncPassword = _vnc.Grant(mode);
            // Only a screen port that is actually running is reported as open. If it could
            // not start, say so instead of advertising an address nothing answers.
            _ = _session is null ? Task.CompletedTask
                : _vncPassword is not null ? PublishScreenAsync()
                : PublishScreenAsync("screen sharing could not be opened on this computer - see agent.log");
        }
        else if (!asked && _vncPassword is not null)
        {
            _vnc.Revoke();
            _vncPassword = null;
        }
    }

    /// <summary>Tells the server what screen port this computer offers, or why there is none.</summary>
    private async Task PublishScreenAsync(string? error = null)
    {
        try
        {
            var tailnetIp = (await _tailscale.AddressesAsync()).FirstOrDefault();
            await _symebex.ScreenAsync(_session!.SessionToken, tailnetIp,
                                      VncController.Port, _vncPassword, error);
        }
        catch (Exception ex) { _log($"could not publish the screen details: {ex.Message}"); }
    }

    /// <summary>
    /// Opens the dashboard when the team requests remote control or ends the session.
    ///
    /// The agent lives in the tray; bringing the dashboard up is what gets the operator's
    /// attention - the prompt is in it, waiting.
    ///
    /// Only done if the dashboard is not already running.
    /// </summary>
    private void WakeDashboard()
    {
        try
        {
            if (Process.GetProcessesByName("Agent.Ui").Length > 0) return;

            // The installer records where it actually put Agent.Ui.exe ("dashboard-path");
            // otherwise it is expected beside this assembly.
            var exe = AgentSettings.Read("dashboard-path")
                      ?? Path.Combine(AppContext.BaseDirectory, "Agent.Ui.exe");
            if (!File.Exists(exe)) { _log($"cannot open the dashboard: {exe} not found"); return; }

            // `explorer.exe <path>` rather than launching Agent.Ui.exe directly, so the
            // dashboard does not inherit this process's elevation.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = true });
            _log("opened the dashboard so the request can be answered");
        }
        catch (Exception ex) { _log($"could not open the dashboard: {ex.Message}"); }
    }

    private static string? InternetAdapterName()
        => InternetGuard.PreferredName() ?? DetectedInternetAdapter();

    /// <summary>
    /// Remembers which adapter carries this laptop's internet, while it still does.
    ///
    /// An operator's own choice always wins over this.
    /// </summary>
    private static void CaptureInternetUplink()
    {
        if (!string.IsNullOrWhiteSpace(AgentSettings.Read(AgentSettings.PreferredInternet))) return;
        var current = DetectedInternetAdapter();
        if (current is not null) AgentSettings.Write(AgentSettings.AutoInternet, current);
    }

    /// <summary>
    /// The adapter this laptop reaches the internet through, asked of Windows.
    /// </summary>
    private static string? DetectedInternetAdapter()
    {
        // 8.8.8.8 as a host integer, in the byte order the API expects.
        const uint publicDns = 0x08080808;
        try
        {
            if (GetBestInterface(publicDns, out var index) == 0)
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    try
                    {
                        if (nic.GetIPProperties().GetIPv4Properties().Index == index)
                            return nic.Name;
                    }
                    catch { }
                }
        }
        catch { }

        // Fall back to the default-route table, which covers machines where the API above
        // is unavailable.
        var defaults = NetworkInspector.DefaultRouteInterfaces();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            try
            {
                if (defaults.Contains(nic.GetIPProperties().GetIPv4Properties().Index))
                    return nic.Name;
            }
            catch { }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_session is not null) await StopAsync(CancellationToken.None);
        _beat?.Dispose();
    }
}
