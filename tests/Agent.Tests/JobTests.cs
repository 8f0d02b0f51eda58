using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Agent.Core;
using Xunit;

namespace Agent.Tests;

/// <summary>One test a job (../shared/PROJECT.md), driving the agent as the program does.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Job01_StartSession_RedeemsJoinsKeepsCodeStartsProxyAndHeartbeat()
    {
        await using var rig = await Rig.StartAsync();

        var refused = await Rig.Send("start", r => r.Code = "NOPE-000");
        Assert.False(refused.Ok);
        Assert.Equal("We do not recognise that code.", refused.Message);

        // Tailscale missing: the start is refused and nothing stays running, so it can be tried again.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        var missing = await Rig.Send("start", r => r.Code = Rig.Code);
        Directory.SetCurrentDirectory(Rig.Stubs);
        Assert.Equal("The connection software is not installed on this computer.", missing.Message);

        // The mesh registered this node under another name: the agent warns of it.
        var registered = Environment.MachineName.ToLowerInvariant() + "-1";
        Environment.SetEnvironmentVariable("SYMEBEX_TAILNET_NAME", registered);
        var state = await rig.StartSessionAsync();
        Environment.SetEnvironmentVariable("SYMEBEX_TAILNET_NAME", null);
        Assert.Contains(rig.Log, l => l.Contains($"registered as {registered}"));
        Assert.True(state.Connected);
        Assert.Equal(Rig.Code, state.SessionCode);
        Assert.Equal("127.0.0.1", state.TailnetIp);
        Assert.NotEqual("", rig.StubFile("tailscale/login"));

        // The first heartbeat reports the site proxy, which answers on the tailnet address.
        Rig.Until(() => rig.TeamViewAsync().Result.GetProperty("heartbeat").ValueKind != System.Text.Json.JsonValueKind.Null, 10);
        var proxy = (await rig.TeamViewAsync()).GetProperty("heartbeat").GetProperty("lan_proxy");
        Assert.Equal("127.0.0.1", proxy.GetProperty("host").GetString());
        Assert.Equal(1080, proxy.GetProperty("port").GetInt32());
        Assert.True(Rig.Listening(1080));
    }

    [Fact]
    public async Task Job03_StaticAddress_SetSharedAndDeviceAnswers_CheckAgain()
    {
        await using var rig = await Rig.StartAsync();
        rig.Equipment();
        await rig.StartSessionAsync();

        var adapters = (await Rig.Send("adapters")).Adapters!;
        Assert.True(adapters.Single(a => a.Name == Rig.Nic).NeedsAddress);

        var state = await rig.SetAddressAsync();
        Assert.Contains($"inet {Rig.OurIp}/24", Rig.Sh($"ip -4 addr show {Rig.Nic}"));
        Assert.Contains(Rig.Network, rig.StubFile("tailscale/routes"));
        Assert.Contains(Rig.Network, state.Sharing);
        Assert.True(state.EquipmentReachable, state.EquipmentDetail);

        var again = await Rig.Send("check");
        Assert.True(again.Ok, again.Message);
        Assert.True(again.State!.EquipmentReachable);

        // Tailscale refuses the routes once (logged out for a moment): the next check advertises them.
        var login = Path.Combine(rig.StubState, "tailscale", "login");
        Rig.Sh($"mv {login} {login}.off; ip addr flush dev {Rig.Nic}");
        await Rig.Send("check");
        Rig.Sh($"mv {login}.off {login}");
        await Rig.Send("check");
        Assert.Equal("", rig.StubFile("tailscale/routes"));
        Assert.Null(await new AddressManager().LoadPendingAsync());

        Rig.Sh($"mv {login} {login}.off");
        await rig.SetAddressAsync();
        Rig.Sh($"mv {login}.off {login}");
        await Rig.Send("check");
        Assert.Contains(Rig.Network, rig.StubFile("tailscale/routes"));
    }

    [Fact]
    public async Task Job04_ShareInternetNetwork_OnThenOff()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StartSessionAsync();
        var cidr = NetworkInspector.InternetAdapter()!.Cidr!;

        var on = await Rig.Send("shareinternet", r => r.Flag = true);
        Assert.True(on.Ok, on.Message);
        Assert.True(on.State!.SharingInternet);
        Assert.Contains(cidr, rig.StubFile("tailscale/routes"));

        var off = await Rig.Send("shareinternet", r => r.Flag = false);
        Assert.False(off.State!.SharingInternet);
        Assert.DoesNotContain(cidr, rig.StubFile("tailscale/routes"));
    }

    [Fact]
    public async Task Job05_RemoteControl_TeamAsksAllowWatchThenEnd()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StartSessionAsync();

        await rig.TeamAsync("remote", new { mode = "watch", who = "Alex Morgan" });
        var asked = await Rig.StateUntilAsync(s => s.Remote.State == "team_asked");
        Assert.Equal("Alex Morgan", asked.Remote.Who);

        var allowed = await Rig.Send("remote", r => { r.Action = "allow"; r.Mode = "watch"; });
        Assert.Equal("watching", allowed.State!.Remote.State);
        // Off Windows there is no TightVNC: the screen port cannot open, and the server hears why.
        Rig.Until(() => rig.TeamViewAsync().Result.GetProperty("screen").ValueKind == System.Text.Json.JsonValueKind.Object, 10);
        Assert.Contains("could not be opened", (await rig.TeamViewAsync()).GetProperty("screen").GetProperty("error").GetString());

        var ended = await Rig.Send("remote", r => r.Action = "end");
        Assert.Equal("off", ended.State!.Remote.State);
    }

    [Fact]
    public async Task Job06_SerialConsole_RelaysBothWaysThenStopFreesThePort()
    {
        await using var rig = await Rig.StartAsync();
        rig.SerialDevice();
        await rig.StartSessionAsync();

        var missing = await Rig.Send("console", r => { r.Action = "start"; r.PortName = "/tmp/no-such-tty"; r.Baud = 9600; });
        Assert.False(missing.Ok);
        Assert.False(string.IsNullOrWhiteSpace(missing.Message));

        var started = await Rig.Send("console", r => { r.Action = "start"; r.PortName = Rig.Tty; r.Baud = 9600; });
        Assert.True(started.Ok, started.Message);
        Assert.Equal("sharing", started.State!.ConsoleState);
        Assert.Equal("sharing", (await rig.TeamViewAsync()).GetProperty("console").GetProperty("state").GetString());

        using (var device = new SerialPort(Rig.FarTty, 9600) { ReadTimeout = 5000 })
        using (var team = new TcpClient())
        {
            device.Open();
            await team.ConnectAsync(IPAddress.Loopback, 5901);
            var stream = team.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("show version\n"));
            Assert.Equal("show version", device.ReadLine());

            device.Write("Router#");
            var buffer = new byte[64];
            var got = "";
            while (got.Length < 7) got += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            Assert.Equal("Router#", got);
        }

        var stopped = await Rig.Send("console", r => r.Action = "stop");
        Assert.Equal("off", stopped.State!.ConsoleState);
        Assert.False(Rig.Listening(5901));
        using var again = new SerialPort(Rig.Tty, 9600);
        again.Open();
    }

    [Fact]
    public async Task Job07_SiteProxy_ReachesSharedNetworkOnly()
    {
        await using var rig = await Rig.StartAsync();
        rig.Equipment();
        await rig.StartSessionAsync();
        await rig.SetAddressAsync();

        var inside = new TcpListener(IPAddress.Parse(Rig.OurIp), 0);
        var outside = new TcpListener(IPAddress.Loopback, 0);
        inside.Start();
        outside.Start();
        try
        {
            Assert.Equal(0, await Socks.ConnectAsync(Rig.OurIp, ((IPEndPoint)inside.LocalEndpoint).Port));
            Assert.Equal(2, await Socks.ConnectAsync("127.0.0.1", ((IPEndPoint)outside.LocalEndpoint).Port));
        }
        finally { inside.Stop(); outside.Stop(); }
    }

    [Fact]
    public async Task Job08_Chat_TeamMessageShowsUnreadSenderAndUrl()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StartSessionAsync();

        await rig.TeamAsync("chat", new { sender = "Sam", text = "Plug the blue cable in, please." });
        var state = await Rig.StateUntilAsync(s => s.ChatUnread == 1);
        Assert.Equal("Sam", state.ChatLastSender);
        Assert.False(string.IsNullOrWhiteSpace(state.ChatUrl));
    }

    [Fact]
    public async Task Job09_TeamEndsSession_AgentPutsComputerBackAndSaysSo()
    {
        await using var rig = await Rig.StartAsync();
        rig.Equipment();
        await rig.StartSessionAsync();
        await rig.SetAddressAsync();

        Assert.True((await Rig.Send("shareinternet", r => r.Flag = true)).Ok);

        await rig.TeamAsync("end");
        var state = await Rig.StateUntilAsync(s => !s.Connected);
        Assert.Equal("The support team ended this session.", state.EndedNotice);
        Assert.False(state.SharingInternet);
        Assert.Equal("", rig.StubFile("tailscale/routes"));
        Assert.False(File.Exists(Path.Combine(rig.StubState, "tailscale", "up")));
        Assert.DoesNotContain(Rig.OurIp, Rig.Sh($"ip -4 addr show {Rig.Nic}"));
    }

    [Fact]
    public async Task Job10_Disconnect_PutsEverythingBack()
    {
        await using var rig = await Rig.StartAsync();
        rig.Equipment();
        rig.SerialDevice();
        await rig.StartSessionAsync();
        await rig.SetAddressAsync();
        Assert.True((await Rig.Send("console", r => { r.Action = "start"; r.PortName = Rig.Tty; r.Baud = 9600; })).Ok);

        var stopped = await Rig.Send("stop");
        Assert.True(stopped.Ok, stopped.Message);
        Assert.False(stopped.State!.Connected);
        Assert.Equal("", rig.StubFile("tailscale/routes"));
        Assert.False(File.Exists(Path.Combine(rig.StubState, "tailscale", "up")));
        Assert.False(File.Exists(Path.Combine(rig.StubState, "tailscale", "login")));
        Assert.DoesNotContain(Rig.OurIp, Rig.Sh($"ip -4 addr show {Rig.Nic}"));
        Assert.False(Rig.Listening(1080));
        Assert.False(Rig.Listening(5901));
        Assert.True((await rig.TeamViewAsync()).GetProperty("ended").GetBoolean());
    }

    [Fact]
    public async Task Job11_Recovery_UndoesLeftoverAddressAndResumesKeptSession()
    {
        await using var rig = await Rig.StartAsync(agent: false);
        rig.Equipment();
        var index = NetworkInspector.EquipmentAdapters().Single(a => a.Name == Rig.Nic).Index;
        // A run that died mid-session: its address is still set, its record still on disk, its code kept.
        await new AddressManager().AssignAsync(index, Rig.Nic, Rig.OurIp);
        AgentSettings.WriteSecret(AgentSettings.SessionCode, Rig.Code);
        Assert.Contains(Rig.OurIp, Rig.Sh($"ip -4 addr show {Rig.Nic}"));

        await rig.StartAgentAsync();
        Assert.DoesNotContain(Rig.OurIp, Rig.Sh($"ip -4 addr show {Rig.Nic}"));
        Assert.Null(await new AddressManager().LoadPendingAsync());
        var state = (await Rig.Send("status")).State!;
        Assert.True(state.Connected);
        Assert.Equal(Rig.Code, state.SessionCode);

        // With "Keep the session" off, a start does not resume the kept code.
        AgentSettings.WriteFlag("keep-session", false);
        await using var next = new SessionManager(rig.Log.Enqueue);
        await next.RecoverAsync();
        Assert.False(next.Connected);

        // A disconnect that cannot put the address back (the adapter was unplugged) keeps the record for the next start.
        await rig.SetAddressAsync();
        Rig.Sh($"ip link del {Rig.Nic}");
        await Rig.Send("stop");
        Assert.NotNull(await new AddressManager().LoadPendingAsync());
    }

    [Fact]
    public async Task Job12_Cleanup_EndsTheRunningAgentsSession()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StartSessionAsync();

        var summary = await Cleanup.RunAsync();
        Assert.Contains("ended the running session", summary);
        Assert.Contains("left the support network", summary);
        Assert.False((await Rig.Send("status")).State!.Connected);
        Assert.True((await rig.TeamViewAsync()).GetProperty("ended").GetBoolean());
    }

    [Fact]
    public async Task Job14_InternetGuard_PinsPreferredAdapterAndPutsMetricBack()
    {
        await using var rig = await Rig.StartAsync();
        rig.Equipment();
        // A second gateway interface that ties the internet connection's metric.
        Rig.Sh($"ip addr add {Rig.OurIp}/24 dev {Rig.Nic}; ip route add default via {Rig.DeviceIp} dev {Rig.Nic} metric 500");
        var internet = NetworkInspector.InternetAdapter()!;
        AgentSettings.Write(AgentSettings.PreferredInternet, internet.Name);
        Assert.Equal(Metric(internet.Index), Metric(NetworkInspector.EquipmentAdapters().Single(a => a.Name == Rig.Nic).Index));
        var before = Metric(internet.Index);

        await rig.StartSessionAsync();
        var guarded = await Rig.StateUntilAsync(s => s.GuardEvents > 0);
        Assert.Equal(before - 1, Metric(internet.Index));
        Assert.Contains(internet.Name, guarded.GuardMessage);

        await Rig.Send("stop");
        Assert.Equal(before, Metric(internet.Index));
    }

    private static int Metric(int index) =>
        Rig.Sh("netsh interface ipv4 show interfaces").Split('\n')
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length > 4 && p[0] == index.ToString())
            .Select(p => int.Parse(p[1])).Single();
}

/// <summary>A SOCKS5 client's CONNECT: the reply code (0 = granted, 2 = not allowed by ruleset).</summary>
internal static class Socks
{
    public static async Task<int> ConnectAsync(string ip, int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 1080);
        var s = client.GetStream();
        await s.WriteAsync(new byte[] { 5, 1, 0 });
        var reply = new byte[10];
        await s.ReadExactlyAsync(reply, 0, 2);
        Assert.Equal(new byte[] { 5, 0 }, reply[..2]);
        var a = IPAddress.Parse(ip).GetAddressBytes();
        await s.WriteAsync(new byte[] { 5, 1, 0, 1, a[0], a[1], a[2], a[3], (byte)(port >> 8), (byte)port });
        await s.ReadExactlyAsync(reply, 0, 10);
        return reply[1];
    }
}
