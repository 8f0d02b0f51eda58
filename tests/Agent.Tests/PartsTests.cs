using Agent.Core;
using Xunit;

namespace Agent.Tests;

/// <summary>The rules and failure paths the jobs rest on.</summary>
public sealed class PartsTests
{
    [Fact]
    public async Task Pipe_NoAgentOrRefusedRequest_ComesBackAsMessageNotException()
    {
        var none = await PipeClient.SendAsync(new PipeRequest { Command = "status" }, 2000);
        Assert.False(none.Ok);
        Assert.Contains("not running", none.Message);

        await using var rig = await Rig.StartAsync();
        var refused = await Rig.Send("remote", r => r.Action = "ask");
        Assert.False(refused.Ok);
        Assert.Equal("No session is running.", refused.Message);

        var unknown = await Rig.Send("reboot");
        Assert.False(unknown.Ok);
        Assert.Contains("reboot", unknown.Message);
    }

    [Fact]
    public async Task SymebexClient_RedeemsAGoodCodeAndCarriesTheServersWordsForARefusal()
    {
        await using var rig = await Rig.StartAsync(agent: false);
        var client = new SymebexClient();

        var session = await client.RedeemAsync(Rig.Code, "FIELD-LAPTOP-1");
        Assert.False(string.IsNullOrEmpty(session.SessionToken));
        Assert.False(string.IsNullOrEmpty(session.Tailscale.AuthKey));
        var used = await Assert.ThrowsAsync<AgentException>(() => client.RedeemAsync(Rig.Code, "OTHER-PC"));
        Assert.Equal("This code has already been used.", used.Message);
    }

    [Fact]
    public async Task NetworkInspector_EquipmentAdapterNeedsAddressThenShowsItsNetwork_ProbeAnswersOnlyForTheDevice()
    {
        await using var rig = await Rig.StartAsync(agent: false);
        rig.Equipment();

        var bare = NetworkInspector.EquipmentAdapters().Single(a => a.Name == Rig.Nic);
        Assert.True(bare.NeedsAddress);
        Assert.Null(bare.Address);
        Assert.DoesNotContain(NetworkInspector.EquipmentAdapters(), a => a.Name == NetworkInspector.InternetAdapter()?.Name);

        Rig.Sh($"ip addr add {Rig.OurIp}/24 dev {Rig.Nic}");
        var set = NetworkInspector.EquipmentAdapters().Single(a => a.Name == Rig.Nic);
        Assert.False(set.NeedsAddress);
        Assert.Equal(Rig.OurIp, set.Address);
        Assert.Equal(Rig.Network, set.Cidr);

        Assert.True((await NetworkInspector.ProbeAsync(Rig.DeviceIp, default, 3)).Reachable);
        var nobody = await NetworkInspector.ProbeAsync("192.168.91.91", default, 1);
        Assert.False(nobody.Reachable);
        Assert.False(string.IsNullOrWhiteSpace(nobody.Detail));
    }
}
