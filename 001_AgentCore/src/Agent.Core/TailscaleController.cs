using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Controls the Tailscale client on this Windows machine.
///
/// The Tailscale Windows service runs as LocalSystem, so it can create the machine's tailnet
/// interface - which is what ordinary users cannot do. We drive it through its own CLI.
///
/// Security: the auth key is a credential. We write it to a locked-down temp file for the one
/// command that needs it and delete it immediately after.
/// </summary>
public sealed class TailscaleController
{
    /// <summary>Where Tailscale installs itself for every user. The MSI does not add it to
    /// PATH, so every invocation uses this path.</summary>
    public static string ExePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Tailscale", "tailscale.exe");

    /// <summary>
    /// Only the file's presence is checked. RunAsync throws when this is false, so callers that
    /// must not throw can test it first.
    /// </summary>
    public static bool IsInstalled => File.Exists(ExePath);

    /// <summary>
    /// The 'Tailscale' service is what actually creates the tailnet interface. If it is not
    /// running, `tailscale up` dies with the unhelpful "tun device not found". Start it and
    /// check for RUNNING before every up. Returns an error string, or "" if it is fine.
    /// </summary>
    public string EnsureService()
    {
        // sc query exits non-zero when no such service exists, so a failed query is read as "not
        // installed" rather than "stopped".
        var (got, text) = RunTool("sc", "query Tailscale");
        if (got && text.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)) return "";
        if (!got) return "the Tailscale service is not installed on this computer";
        // The exit code of net start is ignored. The second query alone decides whether the
        // service came up.
        RunTool("net", "start Tailscale");
        var (ok, after) = RunTool("sc", "query Tailscale");
        return ok && after.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)
            ? ""
            : "the Tailscale service would not start";
    }

    private static (bool Ok, string Output) RunTool(string exe, string args)
    {
        try
        {
            // Any exception, a non-zero exit or a run longer than 20 seconds all come back as
            // (false, ""). Only stdout is returned.
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p is null) return (false, "");
            var so = p.StandardOutput.ReadToEnd();
            return (p.WaitForExit(20000) && p.ExitCode == 0, so);
        }
        catch (Exception) { return (false, ""); }
    }

    public async Task<(bool Ok, string Output)> UpAsync(
        string loginServer, string authKey, IEnumerable<string> advertiseRoutes,
        CancellationToken ct = default)
    {
        // The service is checked before the key file exists, so a stopped service gives a readable
        // reason and no key is ever written to disk.
        var svc = EnsureService();
        if (svc.Length > 0) return (false, svc);
        // The name is made from a GUID, so two concurrent calls, or a file left over from a crash,
        // never share a path.
        var keyFile = Path.Combine(Path.GetTempPath(), $"nrj-{Guid.NewGuid():N}.key");
        try
        {
            await File.WriteAllTextAsync(keyFile, authKey, ct);
            // Permissions are narrowed after the write. A failure there is swallowed, and up still
            // goes ahead.
            RestrictToAdministrators(keyFile);

            var args = new List<string>
            {
                "up",
                "--login-server", loginServer,
                "--auth-key", "file:" + keyFile,   // 'file:' makes tailscale read the key, not us
                "--accept-dns=false",              // we are only after the routes, not more
                "--reset",                         // never inherit settings from a previous life
                "--unattended",
            };
            // A null sequence and blank entries are dropped. With nothing left, the flag is
            // omitted altogether rather than passed with an empty value.
            var routes = advertiseRoutes?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList() ?? [];
            if (routes.Count > 0) args.Add("--advertise-routes=" + string.Join(",", routes));
            return await RunAsync(args, ct);
        }
        finally
        {
            // This runs on success, failure, cancellation and a throw from RunAsync. A failed
            // delete is swallowed so it cannot replace the real result.
            try { File.Delete(keyFile); } catch { }   // the key must not outlive this
        }
    }

    /// <summary>Change advertised routes on an already-registered node. Server-side approval
    /// still applies, because the client cannot approve its own routes.</summary>
    public Task<(bool Ok, string Output)> SetRoutesAsync(IEnumerable<string> routes, CancellationToken ct = default)
        => RunAsync(["set", "--advertise-routes=" + string.Join(",", routes)], ct);

    public Task<(bool Ok, string Output)> DownAsync(CancellationToken ct = default)
        => RunAsync(["down"], ct);

    public Task<(bool Ok, string Output)> LogoutAsync(CancellationToken ct = default)
        => RunAsync(["logout"], ct);

    public async Task<List<string>> AddressesAsync(CancellationToken ct = default)
    {
        // `ip -4` prints one address per line. Trim removes a trailing '\r', and an empty list
        // means either failure or no address.
        var (ok, output) = await RunAsync(["ip", "-4"], ct);
        return ok
            ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
            : [];
    }

    /// <summary>
    /// The name the coordination server registered this node under, which is what its
    /// peer-DNS entry resolves. Tailscale renames nodes on collision (-1, -2, ...), so the
    /// node has to be asked - blindly trusting the requested name would publish a DNS record
    /// nobody can resolve.
    /// </summary>
    public async Task<string?> RegisteredHostNameAsync(CancellationToken ct = default)
    {
        var (ok, output) = await RunAsync(["status", "--json"], ct);
        if (!ok) return null;
        try
        {
            using var doc = JsonDocument.Parse(output);
            // HostName is only what the OS calls itself; DNSName ("name-1.tailnet.") is the registered name.
            if (doc.RootElement.TryGetProperty("Self", out var self) &&
                self.TryGetProperty("DNSName", out var dnsName) && dnsName.GetString() is { Length: > 0 } name)
                return name.Split('.')[0];
        }
        catch (JsonException) { }
        // null stands for a failed command, unparsable JSON and a missing or empty DNSName alike.
        return null;
    }

    // ---------------------------------------------------------------- internals

    private static async Task<(bool Ok, string Output)> RunAsync(IEnumerable<string> args, CancellationToken ct)
    {
        // This throws instead of returning (false, ...), so a missing install reaches UpAsync
        // callers as an AgentException.
        if (!IsInstalled)
            throw new AgentException("The connection software is not installed on this computer.");

        var psi = new ProcessStartInfo(ExePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);   // list, not string: keys contain '-' and paths contain spaces

        using var proc = Process.Start(psi) ?? throw new AgentException("Could not start the connection software.");
        // Cancelling ct surfaces as an OperationCanceledException from these awaits, never as a
        // (false, ...) result.
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        // tailscale writes status to stderr as often as stdout, so callers need both.
        var output = (stdout + stderr).Trim();
        // Only exit code 0 counts as success. The combined output is returned on failure too, so
        // callers can show tailscale's own message.
        return (proc.ExitCode == 0, output);
    }

    private static void RestrictToAdministrators(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var acl = info.GetAccessControl();
            // The second argument, false, discards inherited rules instead of copying them as
            // explicit ones. Only the two rules added below remain.
            acl.SetAccessRuleProtection(true, false);   // drop inherited ACEs
            // LocalSystem has to keep access because the Tailscale service runs as it and reads
            // the key itself through 'file:'.
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch
        {
            // Best effort: if ACLs cannot be set, the file still only survives a few seconds.
        }
    }
}
