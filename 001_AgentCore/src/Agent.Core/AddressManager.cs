using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

/// <summary>
/// The one thing the support session changed on this machine: a fixed address
/// on its own adapter. The adapter and the address are recorded before the change,
/// and the adapter goes back to DHCP when the session ends; if the agent dies
/// mid-session, the record makes the next start restore it ("leftover" cleanup).
/// </summary>
public sealed class PendingRestore
{
    /// <summary>
    /// The JSON names are what the next start reads back, so renaming one leaves an existing record
    /// unread and its adapter unrestored.
    /// </summary>
    [JsonPropertyName("interface_index")]
    public int InterfaceIndex { get; set; }

    [JsonPropertyName("interface_name")]
    public string InterfaceName { get; set; } = "";

    [JsonPropertyName("our_ip")]
    public string OurIp { get; set; } = "";
}

public sealed class AddressManager
{
    private static string StateDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SymebexConnect");

    private static string StatePath => Path.Combine(StateDirectory, "pending-restore.json");

    /// <summary>Set a fixed address on the adapter. Returns the address and its CIDR.</summary>
    public async Task<(string Address, string Cidr)> AssignAsync(
        int interfaceIndex, string interfaceName, string ourIp,
        int prefixLength = 24, CancellationToken ct = default)
    {
        var cidr = NetworkInspector.ToCidr(ourIp, prefixLength);

        // The record is written before netsh runs, so a crash between the two still leaves it. The
        // next start then puts the adapter on DHCP even if the fixed address never took.
        await SavePendingAsync(new PendingRestore
        {
            InterfaceIndex = interfaceIndex,
            InterfaceName = interfaceName,
            OurIp = ourIp
        }, ct);

        var (ok, output) = await NetshAsync(
            $"interface ip set address name=\"{Unquoted(interfaceName)}\" static {ourIp} {PrefixToMask(prefixLength)}", ct);
        // The record stays on failure, so a later RestoreLeftoversAsync still sends the adapter to
        // DHCP.
        if (!ok)
            throw new AgentException($"Could not set the address on {interfaceName}: {output}");

        return (ourIp, cidr);
    }

    public async Task<bool> RestoreAsync(PendingRestore restore, CancellationToken ct = default)
    {
        // The adapter goes back to automatic (DHCP).
        var (ok, _) = await NetshAsync(
            $"interface ip set address name=\"{Unquoted(restore.InterfaceName)}\" source=dhcp", ct);
        // The record is removed only after netsh succeeds, so a failed restore is tried again at
        // the next start.
        if (ok) await ClearPendingAsync();
        return ok;
    }

    /// <summary>
    /// Called at agent start: if a previous run died mid-session, its saved
    /// address is still on the machine. Put it back before doing anything else.
    /// </summary>
    public async Task<PendingRestore?> RestoreLeftoversAsync(CancellationToken ct = default)
    {
        var pending = await LoadPendingAsync(ct);
        if (pending is null) return null;

        // Returns the record only when the restore worked. On failure it returns null and the file
        // stays.
        return await RestoreAsync(pending, ct) ? pending : null;
    }

    public async Task SavePendingAsync(PendingRestore r, CancellationToken ct = default)
    {
        Directory.CreateDirectory(StateDirectory);
        await File.WriteAllTextAsync(StatePath,
            JsonSerializer.Serialize(r), ct);
    }

    public async Task<PendingRestore?> LoadPendingAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            // A missing, unreadable or malformed file all count as nothing to restore.
            return JsonSerializer.Deserialize<PendingRestore>(
                await File.ReadAllTextAsync(StatePath, ct));
        }
        catch { return null; }
    }

    public Task ClearPendingAsync()
    {
        // A failed delete is ignored. The record then stays and the next start restores the
        // adapter again.
        try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
        return Task.CompletedTask;
    }

    private static string PrefixToMask(int prefix)
    {
        // A uint shift by 32 uses only the low five bits, so the shift would be zero; prefix 0
        // needs its own case. For example, 24 gives 0xFFFFFF00, which is 255.255.255.0.
        var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
        return $"{(mask >> 24) & 0xFF}.{(mask >> 16) & 0xFF}.{(mask >> 8) & 0xFF}.{mask & 0xFF}";
    }

    /// <summary>
    /// Quotes are stripped so the name cannot end the quoted netsh argument early.
    /// </summary>
    private static string Unquoted(string? value) => (value ?? "").Replace("\"", "");

    private static async Task<(bool Ok, string Output)> NetshAsync(string arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("netsh", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var proc = Process.Start(psi) ?? throw new AgentException("Could not run netsh.");
        var so = await proc.StandardOutput.ReadToEndAsync(ct);
        var se = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        // Success is exit code 0. Both streams are joined so the error message carries whatever
        // netsh printed.
        return (proc.ExitCode == 0, (so + se).Trim());
    }
}
